/*
 * Interface with a fixed COM GUID that opens auto-update configuration for an operator, language
 * and permission level, and brings its window to the front.
 */
namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("B062F073-E9D2-4165-BD31-48DF170C220C")]
	public interface ISPAutoUpdateConfig
	{
		void AutoUpdateConfig(int operatorID, int languageID, int permissionLevel);
		void FocusOnWindow();
	}
}
