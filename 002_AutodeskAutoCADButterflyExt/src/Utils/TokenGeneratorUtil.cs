using System;
using System.Linq;
using System.Management;

namespace Autodesk.AutoCAD.ButterflyExt.Utils
{
    public class TokenGeneratorUtil
    {

        #region Internal Public Methods

        /// <summary>
        /// Computes a token from the MAC address followed by the current date and time.
        /// </summary>
        /// <returns></returns>
        public static string GetMACDateTimeToken()
        {
            string macAddress = GetMACAddress();
            string dateTimeString = GetCurrentDateTime();
            string macDateTimeToken = macAddress + dateTimeString;
            return macDateTimeToken;
        }

        #region Mac Address Methods

        /// <summary>
        /// Get MAC address, or a new GUID if the MAC address can not be read
        /// </summary>
        /// <returns>MAC address</returns>
        public static string GetMACAddress()
        {
            try
            {
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                string macAddress = string.Empty;
                foreach (ManagementObject mo in moc)
                {
                    if (macAddress == string.Empty)
                    {
                        if ((bool)mo["IPEnabled"] == true) macAddress = mo["MacAddress"].ToString();
                    }
                    mo.Dispose();
                }

                macAddress = macAddress.Replace(":", "");
                return macAddress;
            }
            catch (System.Exception)
            {
            }

            try
            {
                Guid token = Guid.NewGuid();
                return token.ToString("N");
            }
            catch (System.Exception)
            {
            }
            return string.Empty;

        }

        #endregion

        #region DateTime Methods

        /// <summary>
        /// Get current time
        /// </summary>
        /// <returns>Current time</returns>
        public static string GetCurrentDateTime()
        {

            string dateTimeString = System.DateTime.Now.ToString("yyyy:MM:dd:HH:mm:ss:ffff");
            dateTimeString = dateTimeString.Replace(":", "");
            return dateTimeString;
        }

        #endregion

        #endregion

    }
}
