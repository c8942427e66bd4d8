/*
 * Three card marks; None, being first, is the default value.
 */
namespace Badlands.Unity.Presentation
{
    public enum CardMark { None, Attack, Block }
}
