/*
 * Builds resource names for staged base-set opening documents from a seed and reads them; the
 * parameterless Document reads the one for Seed.
 */
using System.Globalization;
namespace Badlands.Unity.Player
{
	public static class BaseSetOpening
	{
		public const long Seed = 1;
		public const long SecondSeed = 3;
		public static string ResourcePath { get { return "BadlandsBaseSetOpeningSeed" + Seed.ToString(CultureInfo.InvariantCulture); } }
		public static string Document()
		{
			return StagedDocument.Read(ResourcePath);
		}
		public static string Document(long seed)
		{
			// Same name form as ResourcePath, so seed 3 reads "BadlandsBaseSetOpeningSeed3".
			return StagedDocument.Read("BadlandsBaseSetOpeningSeed" + seed.ToString(CultureInfo.InvariantCulture));
		}
	}
}
