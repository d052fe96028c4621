/*
 * Keeps the application settings from settings.xml in the working directory, behind one lazily
 * created instance. The first read of Instance loads the file. Settings stays null if the file is
 * missing or cannot be parsed, until InitEmpty supplies an empty object. SaveSettings writes the
 * in-memory object back, RestoreSettings reloads it from disk, and GetDeviceByNumber searches the
 * loaded device list.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace FiscalServiceCommon
{
    public class FiscalSettingManager
    {
        private static readonly string PATH = Path.Combine(Environment.CurrentDirectory, "settings.xml");

        public static bool IsExistSettings
        {
            get { return File.Exists(PATH); }
        }

        private static FiscalSettingManager m_Instance = null;

        public static FiscalSettingManager Instance
        {
            get
            {
                // Double-checked creation: the lock on the PATH string makes only one thread build
                // the instance, while later reads skip the lock.
                if (m_Instance == null)
                {
                    lock (PATH)
                    {
                        if (m_Instance == null)
                            m_Instance = new FiscalSettingManager();
                    }
                }
                return m_Instance;
            }
        }

        private Settings _settings;

        public Settings Settings
        {
            get { return _settings; }
        }

        private FiscalSettingManager()
        {
            Deserialize();
        }

        private void Deserialize()
        {
            XmlSerializer xs = new XmlSerializer(typeof(Settings));
            // A missing file gives null Settings rather than defaults, so callers must check for
            // null or call InitEmpty.
            if (!IsExistSettings)
            {
                _settings = null;
                return;
            }
            using (TextReader tr = new StreamReader(PATH))
            {
                try
                {
                    // Any deserialization error also leaves Settings null instead of throwing.
                    _settings = (Settings)xs.Deserialize(tr);
                    tr.Close();
                }
                catch
                {
                    _settings = null;
                }
            }
        }

        private void Serialize()
        {
            // With nothing loaded, saving writes nothing, so an existing file is left untouched.
            if (_settings == null)
                return;
            XmlSerializer xs = new XmlSerializer(typeof(Settings));
            // Serialized in memory first, so a failure leaves the file as it was; the failure is
            // logged.
            MemoryStream ms = new MemoryStream();
            using (TextWriter tr = new StreamWriter(ms))
            {
                try
                {
                    xs.Serialize(tr, _settings);
                    tr.Flush();
                    File.WriteAllBytes(PATH, ms.ToArray());
                    tr.Close();
                }
                catch (Exception ex)
                {
                    Log.AddToExceptionLog("Ошибка сохранения настроек", ex);
                }
            }
        }

        public void SaveSettings()
        {
            Serialize();
        }

        /// <summary>
        /// Reloading discards unsaved in-memory changes; if the file is gone or malformed, Settings
        /// becomes null.
        /// </summary>
        public void RestoreSettings()
        {
            Deserialize();
        }

        public Device GetDeviceByNumber(Int32 number)
        {
            if (this._settings != null && this._settings.Fiscal != null && this._settings.Fiscal.Devices != null)
            {
                // Returns the first device with that Number, or null if no device matches or the
                // settings are incomplete.
                return Array.Find<Device>(this._settings.Fiscal.Devices, (d) => d.Number == number);
            }
            return null;
        }

        /// <summary>
        /// Replaces the current settings with an empty credential and an empty device array; the
        /// change stays in memory until SaveSettings is called.
        /// </summary>
        public void InitEmpty()
        {
            this._settings = new Settings()
            {
                Credential = new Credential { },
                Fiscal = new Fiscal { Devices = new Device[] { } }
            };
        }
    }
}
