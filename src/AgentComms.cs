/*
 * Wraps one RAPI connection for the host. Init creates it, ConnectSync connects and UnInit
 * disconnects and drops it, so every other method needs Init first and otherwise hits a null
 * reference. The host pushes a folder of files to the device and starts a program there. It then
 * polls with waitOnFile for a file that program produces and copies that file back. AddToAutoStart
 * and RemoveFromAutoStart keep one registry value per program name under the autostart key in
 * HKLM.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using OpenNETCF.Desktop.Communication;

namespace agentcomms
{
    /// <summary>
    /// Everything the host does with the phone: the connection, the agent's files and process,
    /// and the desktop's list of programs started when a phone connects.
    /// </summary>
    public class AgentComms
    {
        public static string AUTOSTARTKEY = @"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnConnect";
        /// <summary>
        /// Upper bound for waitOnFile; polling every 500 ms gives about 600 checks before it
        /// throws.
        /// </summary>
        public static TimeSpan WAITTIMEOUT = TimeSpan.FromMinutes(5);

        private RAPI m_rapi = null;

        public void Init()
        {
            m_rapi = new RAPI();
        }

        public void UnInit()
        {
            // The null check lets UnInit run twice, or without Init, with no error.
            if (m_rapi != null)
            {
                m_rapi.Disconnect();
                m_rapi = null;
            }
        }

        public bool isDevicePresent()
        {
            return m_rapi.DevicePresent;
        }

        public void ConnectSync()
        {
            m_rapi.Connect();
        }

        public void copyFolderFilesToDevice(string localFolder, string deviceFolder)
        {
            // DeviceFileExists is also true for a directory, so an existing folder is reused, and
            // files of the same name are overwritten.
            if (!m_rapi.DeviceFileExists(deviceFolder))
                m_rapi.CreateDeviceDirectory(deviceFolder);
            // Directory.GetFiles lists only the top level, so subfolders of localFolder are not
            // copied.
            foreach (string file in Directory.GetFiles(localFolder))
                m_rapi.CopyFileToDevice(file, Path.Combine(deviceFolder, Path.GetFileName(file)), true);
        }

        public void deleteFile(string deviceFile)
        {
            if (m_rapi.DeviceFileExists(deviceFile))
                m_rapi.DeleteDeviceFile(deviceFile);
        }

        public void createProcess(string deviceFile)
        {
            m_rapi.CreateProcess(deviceFile);
        }

        public void waitOnFile(string deviceFile)
        {
            DateTime end = DateTime.Now + WAITTIMEOUT;
            while (!m_rapi.DeviceFileExists(deviceFile))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException(String.Format("{0} did not appear on the device", deviceFile));
                Thread.Sleep(500);
            }
        }

        public void copyFileFromDevice(string deviceFile, string localFile)
        {
            // RAPI takes the local path first and then the device path, the reverse of this
            // method's parameters.
            m_rapi.CopyFileFromDevice(localFile, deviceFile, true);
        }

        public void AddToAutoStart(string exePath)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(AUTOSTARTKEY);
            // The value name is the file name without extension, and RemoveFromAutoStart finds the
            // entry by the same name.
            key.SetValue(Path.GetFileNameWithoutExtension(exePath), exePath);
            key.Close();
        }

        public void RemoveFromAutoStart(string exePath)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(AUTOSTARTKEY);
            // false: a value that is not there is not an error.
            key.DeleteValue(Path.GetFileNameWithoutExtension(exePath), false);
            key.Close();
        }
    }
}
