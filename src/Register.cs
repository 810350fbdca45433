using System;
using Microsoft.Win32;

namespace CallArchiverHost
{
    /// <summary>
    /// The licence key, stored as the decimal string value "key" under HKLM\Software\appname.
    /// A trial key is minus the day number of the day the trial began; a purchased key is a
    /// positive number whose last digit is the Luhn check digit of the digits before it.
    /// </summary>
    public static class Register
    {
        public enum KeyStatus
        {
            OK, Trial, Expired
        };

        public static int TRIALDAYS = 30;

        private static long today()
        {
            return DateTime.Today.Ticks / TimeSpan.TicksPerDay;
        }

        public static void TrialKey(string appname)
        {
            RegistryKey regkey = Registry.LocalMachine.CreateSubKey(@"Software\" + appname);
            if (regkey.GetValue("key") == null)
                regkey.SetValue("key", (-today()).ToString());
            regkey.Close();
        }

        public static long LoadRegKey(string appname)
        {
            long key = 0;
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"Software\" + appname);
            if (regkey != null)
            {
                if (!long.TryParse(Convert.ToString(regkey.GetValue("key")), out key))
                    key = 0;
                regkey.Close();
            }
            return key;
        }

        public static void SaveRegKey(string appname, long key)
        {
            RegistryKey regkey = Registry.LocalMachine.CreateSubKey(@"Software\" + appname);
            regkey.SetValue("key", key.ToString());
            regkey.Close();
        }

        public static KeyStatus IsRegistered(long key)
        {
            if (key < 0)
            {
                long days = today() + key;
                return (days >= 0 && days < TRIALDAYS) ? KeyStatus.Trial : KeyStatus.Expired;
            }
            if (key == 0)
                return KeyStatus.Expired;

            // Luhn: from the check digit leftwards every second digit is doubled, and the sum
            // of all digits must end in 0.
            int sum = 0;
            string digits = key.ToString();
            for (int i = 0; i < digits.Length; i++)
            {
                int d = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 1)
                    d = (d * 2 > 9) ? d * 2 - 9 : d * 2;
                sum += d;
            }
            return (sum % 10 == 0) ? KeyStatus.OK : KeyStatus.Expired;
        }
    }
}
