#region ReSharper / StyleCop (Do not remove: influences how ReSharper and StyleCop operate on this file)
// ReSharper disable PossibleNullReferenceException
// ReSharper disable UnusedMember.Global
#endregion



namespace BrisaTec.Util
{
	public static class RngExtensions
	{
		/// <summary>
		/// Draws the length first, inclusive of both lengthMin and lengthMax, then draws once more
		/// for each character.
		/// </summary>
		public static string GenerateString(this IRng rng, string chars, int lengthMin, int lengthMax)
		{
			return rng.GenerateString(chars, rng.GenerateInt(lengthMin, lengthMax));
		}
	}
}
