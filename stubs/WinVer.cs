// Stand-in for the library's Windows version helper: answers from the running OS.
using System;

namespace wclCommon
{
    public enum wclWinVer { wvUnknown, wvWin10 }

    public static class wclHelpers
    {
        public static wclWinVer wclGetWinVer(out ushort vNum)
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT && os.Version.Major == 10)
            {
                vNum = (ushort)os.Version.Build;
                return wclWinVer.wvWin10;
            }
            vNum = 0;
            return wclWinVer.wvUnknown;
        }
    }
}
