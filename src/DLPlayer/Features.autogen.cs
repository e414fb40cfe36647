/*
 * Declares the player's feature flags and license-address check, plus a separate hook that may
 * swap a license address for another.
 */
namespace DLPlayer
{
	public interface IDLFreatures : Garteria.ICommonFeatures
	{
		bool AcceptNonDRM { get; }
		bool HideFileListFromLauncher { get; }
		bool AcceptWmvPyv { get; }
		bool CanChangeWmvToWswmv { get; }
		bool IsValidLaUrl(string la_url);
	}
	public interface ILaUrlOverride
	{
		bool GetLaUrlOverride(ref string override_url, string la_url, string content_distributor, string cid);
	}
}
