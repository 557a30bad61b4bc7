/*
 * Wraps a shared Properties.Settings object so callers can read settings as bool, integer types or
 * string, write any value, and group saves. The constructor gets the Settings instance through
 * ThreadSafeStaticData, and builds, reloads and upgrades a new one only when none comes back.
 * WriteProperty either saves at once or raises a dirty flag that a later Save(false) acts on, so
 * several writes can share one disk save. ClearAll resets the stored values to their defaults and
 * saves them.
 */
using System;
using System.Globalization;
using Pelreto.BackupExpert;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Threading;
using Properties = Pelreto.BackupExpert.Properties;
//---------------------------------------------------------------------------------------------------------------------
namespace Pelreto.Shared
{
    internal class AppLocalSettings
    {
        /// <summary>
        /// Obtained once in the constructor; every read, write, save and reset of this object goes
        /// through it.
        /// </summary>
        private readonly Properties.Settings settings;
        /// <summary>
        /// Set by a deferred WriteProperty and cleared only after settings.Save returns, so a
        /// failed save leaves it set. It is volatile so a flag raised on one thread is seen by
        /// another thread calling Save.
        /// </summary>
        private volatile bool needsSave = false;
        //-------------------------------------------------------------------------------------------------------------
        internal AppLocalSettings(bool roaming)
        {
            // The first call passes no factory, and its result is used only when non-null; this
            // avoids building and upgrading a second Settings object when one is already
            // available.
            var local = ThreadSafeStaticData.GetInstance<Properties.Settings>(null);
            if (local != null)
            {
                settings = local;
                return;
            }
            settings = ThreadSafeStaticData.GetInstance<Properties.Settings>(() =>
            {
                var newitem = new Properties.Settings();
                // Reload re-reads stored values. When the NeedsUpgrade setting is true, Upgrade
                // brings over values saved by a previous application version, and the flag is then
                // cleared and saved so later runs skip this step.
                newitem.Reload();
                if (newitem.NeedsUpgrade)
                {
                    newitem.Upgrade();
                    newitem.NeedsUpgrade = false;
                    newitem.Save();
                }
                return newitem;
            });
        }
        //-------------------------------------------------------------------------------------------------------------
        internal T TryReadProperty<T>(string propertyName, T defaultValue)
        {
            T result = default(T);
            // Returns the converted value, or defaultValue when the property is missing, null, of
            // an unsupported type or not convertible.
            if (!TryReadProperty<T>(propertyName, out result, defaultValue))
            {
                result = defaultValue;
            }
            return result;
        }
        //-------------------------------------------------------------------------------------------------------------
        internal bool TryReadProperty<T>(string propertyName, out T targetValue, T defaultValue = default)
        {
            try
            {
                object value = null;
                try
                {
                    // The indexer can throw, for example for an unknown property name. Such an
                    // exception is swallowed unless Util.DoesInterpretedExceptionHaveToBeReThrown
                    // asks for a rethrow, and value stays null so the default path is taken.
                    value = settings[propertyName];
                }
                catch (Exception ex)
                {
                    value = null;
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    {
                        throw;
                    }
                }
                if (value != null)
                {
                    // Invariant culture makes the conversion of stored strings independent of the
                    // user's regional settings. Only bool, the eight integer types and string are
                    // handled; any other T, such as double or an enum, falls through and returns
                    // defaultValue and false.
                    IFormatProvider CC = CultureInfo.InvariantCulture;
                    if (typeof(T).Equals(typeof(bool)))
                    {
                        // Boxing through object lets the converted value be cast to the generic T,
                        // which the compiler does not allow directly.
                        targetValue = (T)(object)Convert.ToBoolean(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(sbyte)))
                    {
                        targetValue = (T)(object)Convert.ToSByte(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(byte)))
                    {
                        targetValue = (T)(object)Convert.ToByte(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(short)))
                    {
                        targetValue = (T)(object)Convert.ToInt16(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(ushort)))
                    {
                        targetValue = (T)(object)Convert.ToUInt16(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(int)))
                    {
                        targetValue = (T)(object)Convert.ToInt32(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(uint)))
                    {
                        targetValue = (T)(object)Convert.ToUInt32(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(long)))
                    {
                        targetValue = (T)(object)Convert.ToInt64(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(ulong)))
                    {
                        targetValue = (T)(object)Convert.ToUInt64(value, CC);
                        return true;
                    }
                    else if (typeof(T).Equals(typeof(string)))
                    {
                        targetValue = (T)(object)Convert.ToString(value, CC);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Conversion failures land here. For example, a stored "300" read as byte makes
                // Convert.ToByte throw OverflowException; unless the helper asks for a rethrow,
                // the method returns defaultValue and false.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                {
                    throw;
                }
            }
            targetValue = defaultValue;
            return false;
        }
        //-------------------------------------------------------------------------------------------------------------
        internal void WriteProperty<T>(string propertyName, T propertyValue, bool immediate = false)
        {
            // This changes only the in-memory value; nothing reaches storage until Save runs.
            settings[propertyName] = propertyValue;
            if (immediate)
            {
                Save(true);
            }
            else
            {
                needsSave = true;
            }
        }
        //-------------------------------------------------------------------------------------------------------------
        internal void Save(bool forceSave)
        {
            // With forceSave false, nothing is written unless a deferred WriteProperty has
            // happened since the last successful save.
            if (forceSave || needsSave)
            {
                settings.Save();
                needsSave = false;
            }
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static void ClearAll()
        {
            try
            {
                // Building an instance may itself reload and upgrade the settings before Reset
                // runs.
                var settings = new AppLocalSettings(false);
                settings.settings.Reset();
                // After Reset restores the defaults, NeedsUpgrade is forced to false and saved so
                // the next construction does not run Upgrade.
                settings.settings.NeedsUpgrade = false;
                settings.settings.Save();
            }
            catch (Exception ex)
            {
                // Failures while clearing are swallowed unless the helper asks for a rethrow, so
                // callers get no sign that clearing failed.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                {
                    throw;
                }
            }
        }
        //-------------------------------------------------------------------------------------------------------------
    }
}
//---------------------------------------------------------------------------------------------------------------------
