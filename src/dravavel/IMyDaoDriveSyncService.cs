/*
 * Defines the COM interface, under a fixed GUID, through which clients call DriveSyncService's two
 * methods.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace dravavel
{
    [Guid("1BED7AB3-8EA3-45C4-BCB9-79674CC09CB1")]
    [ComVisible(true)]
    public interface IMyDaoDriveSyncService
    {
        void Start(ref string result);

        void LaunchConfig(ref string result);
    }
}
