/*
 * Identifies a site as a target when its bin folder contains the library DLL. Both overloads check
 * the same path.
 */
namespace SkylinePurge
{
    public class IISHelper
    {
        public static bool IsSkylineSite(ObjectHelper.WebSite site)
        {
            return FileHelper.DoesFileExist(site.Path + @"\bin\Zalrivex.Skyline.Library.dll");
        }

        public static bool IsSkylineSite(string path)
        {
            return FileHelper.DoesFileExist(path + @"\bin\Zalrivex.Skyline.Library.dll");
        }
    }
}
