// Stand-in for the desktop-to-phone connection (OpenNETCF.Desktop.Communication). The phone's
// file system is the folder named by RAPI_DEVICE; unset or missing means no phone is connected.
// A program started on the phone runs with mono, in its own folder.
using System;
using System.Diagnostics;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
    public class RAPI
    {
        private static string root()
        {
            return Environment.GetEnvironmentVariable("RAPI_DEVICE");
        }

        private static string local(string devicePath)
        {
            return Path.Combine(root(), devicePath.Replace('\\', '/').TrimStart('/'));
        }

        public bool DevicePresent
        {
            get { return !string.IsNullOrEmpty(root()) && Directory.Exists(root()); }
        }

        public void Connect()
        {
            if (!DevicePresent)
                throw new InvalidOperationException("No device connected");
        }

        /// <summary>
        /// Does nothing here; the real RAPI ends the connection to the device.
        /// </summary>
        public void Disconnect()
        {
        }

        public bool DeviceFileExists(string devicePath)
        {
            return File.Exists(local(devicePath)) || Directory.Exists(local(devicePath));
        }

        public void CreateDeviceDirectory(string devicePath)
        {
            Directory.CreateDirectory(local(devicePath));
        }

        public void DeleteDeviceFile(string devicePath)
        {
            File.Delete(local(devicePath));
        }

        public void CopyFileToDevice(string localFile, string devicePath, bool overwrite)
        {
            File.Copy(localFile, local(devicePath), overwrite);
        }

        public void CopyFileFromDevice(string localFile, string devicePath, bool overwrite)
        {
            File.Copy(local(devicePath), localFile, overwrite);
        }

        public void CreateProcess(string devicePath)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + local(devicePath) + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = Path.GetDirectoryName(local(devicePath));
            Process.Start(info);
        }
    }
}
