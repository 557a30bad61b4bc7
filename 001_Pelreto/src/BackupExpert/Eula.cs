namespace Pelreto.BackupExpert
{
	using Pelreto.Shared;

	/// <summary>
	/// Remembers which version of the licence agreement the user accepted. The version is kept in
	/// the local application settings, so each Windows user accepts once per agreement version.
	/// </summary>
	internal static class Eula
	{
		private const string propNameEulaAccepted = "eulaAcceptedVersion";

		/// <summary>
		/// True when the stored version is the given one or a later one. Nothing stored reads as 0.
		/// </summary>
		internal static bool HasEulaBeenAccepted(int version)
		{
			return App.AppSettLocal.TryReadProperty(propNameEulaAccepted, 0) >= version;
		}

		/// <summary>
		/// Stores the accepted version and saves at once, so an acceptance survives a crash.
		/// </summary>
		internal static void SetEulaAccepted(int version)
		{
			App.AppSettLocal.WriteProperty(propNameEulaAccepted, version, true);
		}
	}
}
