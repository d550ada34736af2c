/*
 * Maps tree-vault settings onto string entries in a settings provider. Booleans are stored as "1"
 * or "0", a URI as its absolute text, a size as decimal text, and the account through
 * SecureUtils.PrivatizeSMK on write and UnPrivatizeSMK on read. Most setters read the stored text
 * first and skip the write when it already matches. TreeVaultIncludeMedia and TreeVaultAutoBackup,
 * and ResetTreeVaultAutoBackup, raise TreeVaultChanged after they write.
 */
using System;
using System.Globalization;
using FTM.Data.DF.DataObjectProvider;
using TaldaTor.Shared;
using SharedFTMSecure;

namespace FTM.Data.DF.Utils
{
    public class TreeVaultSettingsLight : ITreeVaultSettings
    {
        private ISettingsProvider _settingsProvider;

        public TreeVaultSettingsLight(ISettingsProvider settingsProvider)
        {
            _settingsProvider = settingsProvider;
        }

        #region ITreeVaultSettings

        public event Action TreeVaultChanged;

        public bool? TreeVaultIncludeMedia
        {
            get
            {
                // Trimming lets " 1 " count as true. A missing or empty entry gives null, and any
                // other text gives false.
                var val = GetValueOrDefault("TreeVaultSyncMedia")?.Trim();
                return string.IsNullOrEmpty(val) ? (bool?)null : val.Equals("1");
            }
            set
            {
                var val = GetValueOrDefault("TreeVaultSyncMedia")?.Trim();
                // Null is stored as "0", so after setting null the getter returns false, not null.
                var newVal = value.GetValueOrDefault() ? "1" : "0";

                if (val == newVal)
                    return;

                _settingsProvider.SetValue("TreeVaultSyncMedia", newVal);

                // Turning media on also sets TreeVaultMediaStartSyncing; turning it off leaves
                // that flag unchanged.
                if (value.GetValueOrDefault())
                    TreeVaultMediaStartSyncing = true;

                TreeVaultChanged?.Invoke();
            }
        }

        public bool TreeVaultMediaStartSyncing
        {
            get
            {
                var val = GetValueOrDefault("TreeVaultMediaStartSyncing")?.Trim();
                // A missing entry reads as false.
                return string.IsNullOrEmpty(val) ? false : val.Equals("1");
            }
            set
            {
                var val = GetValueOrDefault("TreeVaultMediaStartSyncing")?.Trim();
                var newVal = value ? "1" : "0";

                if (val == newVal)
                    return;

                _settingsProvider.SetValue("TreeVaultMediaStartSyncing", newVal);
            }
        }

        public bool? TreeVaultAutoBackup
        {
            get
            {
                // Unlike TreeVaultIncludeMedia, this value is not trimmed, so " 1" reads as false.
                string value = GetValueOrDefault("TreeVaultAutoBackup");
                return String.IsNullOrEmpty(value) ? (bool?)null : value.Equals("1");
            }
            set
            {
                string oldValue = GetValueOrDefault("TreeVaultAutoBackup");
                // Null and false are both written as "0".
                string newVal = value == true ? "1" : "0";


                if (oldValue == newVal)
                    return;

                _settingsProvider.SetValue("TreeVaultAutoBackup", newVal);

                TreeVaultChanged?.Invoke();
            }
        }

        public Uri LastFileLocationURI
        {
            get
            {
                // An empty entry gives null. Other text goes to new Uri, which throws
                // UriFormatException for text that is not an absolute URI.
                return TryGetValue("LastFileLocationURI", out var str) ? ConvertSettingToUri(str) : null;
            }
            set
            {
                // Uri's == operator compares the two by value, so setting an equal URI skips the
                // write.
                if (LastFileLocationURI == value)
                    return;

                _settingsProvider.SetValue("LastFileLocationURI", ConvertUriToSetting(value));
            }
        }

        public string LastMachine
        {
            get
            {
                return TryGetValue("LastMachine", out var str) ? str : null;
            }
            set
            {
                // The getter returns null for a missing entry, so setting null when no entry
                // exists writes nothing.
                if (LastMachine == value)
                    return;

                _settingsProvider.SetValue("LastMachine", value);
            }
        }

        public string LastTreeVaultLogin
        {
            get
            {
                return TryGetValue("LastTreeVaultLogin", out var str) ? str : null;
            }
            set
            {
                if (LastTreeVaultLogin == value)
                    return;

                _settingsProvider.SetValue("LastTreeVaultLogin", value);
            }
        }

        public string TreeVaultAccount
        {
            get
            {
                var str = TryGetValue("TreeVaultAccount", out var val) ? val : null;
                return SecureUtils.UnPrivatizeSMK(str);
            }

            set
            {
                // This setter has no equality check and writes every time.
                var val = SecureUtils.PrivatizeSMK(value);
                _settingsProvider.SetValue("TreeVaultAccount", val);
            }
        }

        public bool TreeVaultDisplayIsOfflineNotification
        {
            get
            {
                // Defaults to true: only a stored "0" turns it off.
                return !TryGetValue("TreeVaultDisplayIsOfflineNotification", out var val) || val != "0";
            }
            set
            {
                _settingsProvider.SetValue("TreeVaultDisplayIsOfflineNotification", value ? "1" : "0");
            }
        }

        public void ResetTreeVaultAutoBackup()
        {
            // An empty entry makes the TreeVaultAutoBackup getter return null again.
            _settingsProvider.SetValue("TreeVaultAutoBackup", String.Empty);
            TreeVaultChanged?.Invoke();
        }

        public long? TotalMediaSize
        {
            get
            {
                // A missing entry or text that is not a whole number gives null.
                if (TryGetValue("TotalMediaSize", out var val) == false || Int64.TryParse(val, out var total) == false)
                    return null;

                return total;
            }
            set
            {
                // The flag is set before the size. Setting null writes the flag and an empty size,
                // and the getter then returns null.
                _settingsProvider.SetValue("TotalMediaSizeValidityFlag", "1");
                _settingsProvider.SetValue("TotalMediaSize", value.ToString());
            }
        }

        public bool TotalMediaSizeValidityFlag
        {
            get
            {
                // Only the exact text "1" counts as valid.
                var val = _settingsProvider.TryGetValue("TotalMediaSizeValidityFlag", out var str) ? str : null;
                return val == "1";
            }
        }

        #endregion

        #region Private Methods

        private void SetValue(string name, int value)
        {
            _settingsProvider.SetValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        private void SetValue(string name, long value)
        {
            _settingsProvider.SetValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        private bool TryGetIntValue(string name, out int value)
        {
            value = 0;

            if (_settingsProvider.TryGetValue(name, out var str))
            {
                // Convert.ToInt32 throws FormatException for text that is not a number.
                value = Convert.ToInt32(str);
                return true;
            }
            return false;
        }

        private int? GetValueOrNull(string name)
        {
            return TryGetIntValue(name, out var value) ? value : (int?)null;
        }

        private bool TryGetValue(string name, out string value)
        {
            return _settingsProvider.TryGetValue(name, out value);
        }

        private string GetValueOrDefault(string name)
        {
            return TryGetValue(name, out var value) ? value : null;
        }

        private static string ConvertUriToSetting(Uri uri)
        {
            return uri?.AbsoluteUri;
        }

        private static Uri ConvertSettingToUri(string value)
        {
            // A null or empty setting gives null rather than throwing.
            return String.IsNullOrEmpty(value) ? null : new Uri(value);
        }

        #endregion
    }
}
