/*
 * Constants for version text, branch, build number and revision.
 */
namespace BrisaTec.Ccg {
	public static class CCGVersion {
		public const string Text = "0.15.3.18";
		public const string Branch = "v15.3";
		public const int BuildNumber = 18;
		public const int Revision = 13514;
	}
}
