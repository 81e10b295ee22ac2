/*
 * Remembers the last extension version used for each chat type in a JSON file under the user JSON
 * directory. Reads and writes both go through getLastExtInfo, which returns a fresh object when
 * the file is missing or empty. Only the "line" chat type is stored; other types read as empty and
 * save nothing.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace ZenraTix.Models
{
    /// <summary>
    /// Last time using PlusExtension
    /// </summary>
    class LastExtVersion
    {
        private string _lastExtVerFilePath = string.Empty;

        public LastExtVersion()
        {

        }

        public string getLastVer(string chatType)
        {
            string lastVer = string.Empty;
            LastExtVersionObj obj = getLastExtInfo();
            // The null check covers a JSON file whose content deserializes to null.
            if (obj != null && chatType == "line")
            {
                lastVer = obj.line;
            }
            return lastVer;
        }

        public void saveLastVer(string chatType, string lastVer)
        {
            LastExtVersionObj obj = getLastExtInfo();
            bool needSave = false;
            if (chatType == "line")
            {
                obj.line = lastVer;
                needSave = true;
            }
            // The whole file is rewritten with the updated object and a new saveTime.
            if (needSave)
            {
                obj.saveTime = System.DateTime.Now;
                string content = JsonConvert.SerializeObject(obj);
                File.WriteAllText(getLastVerFilePath(), content);
            }
        }

        private LastExtVersionObj getLastExtInfo()
        {
            LastExtVersionObj obj = new LastExtVersionObj();
            string ver_path = getLastVerFilePath();
            if (File.Exists(ver_path))
            {
                string content = File.ReadAllText(ver_path);
                if (!string.IsNullOrEmpty(content))
                {
                    // An existing file's content replaces the default object, so fields absent
                    // from the JSON keep their defaults.
                    obj = JsonConvert.DeserializeObject<LastExtVersionObj>(content);
                }
            }
            return obj;
        }

        private string getLastVerFilePath()
        {
            if (string.IsNullOrEmpty(_lastExtVerFilePath))
            {
                // The path is built once and cached, joined with a backslash separator.
                _lastExtVerFilePath = QiUtil.getUserJsonDir() + "\\" + QiGlobal.LASTEXTENSIONVER;
            }
            return _lastExtVerFilePath;
        }
    }

    class LastExtVersionObj
    {
        public string line { get; set; } = string.Empty;

        public DateTime saveTime { get; set; } = DateTime.Now;
    }
}
