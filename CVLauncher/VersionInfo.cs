/*
 * Represents a major.minor.revision version, read from JSON with DataContractJsonSerializer or
 * built from the launcher's compiled-in constants. ToInt packs the three parts into one integer,
 * and CompareTo subtracts those integers, so a negative result means this version is older. Main
 * uses this to compare the local launcher and client versions with the server's JSON.
 */
using System;


namespace CVLauncher
{
    public class VersionInfo:IComparable<VersionInfo>
    {
        public class Master_Version
        {
            /// <summary>
            /// The property names are the JSON keys, as in
            /// {"master_version":{"major":1,"minor":2,"revision":3}}.
            /// </summary>
            public int major { get; set; }
            public int minor { get; set; }
            public int revision { get; set; }
        }

        /// <summary>
        /// The launcher's own version, 0.0.3, compared against the server's launcher version JSON.
        /// </summary>
        const int Launcher_Major = 0;
        const int Launcher_Minor = 0;
        const int Launcher_Revision = 3;

        /// <summary>
        /// Makes new VersionInfo() mean 0.0.0. The deserializer does not run initializers, so JSON
        /// without master_version leaves it null and CompareTo then throws.
        /// </summary>
        public Master_Version master_version { get; set; } = new Master_Version();

        public override string ToString()
        {
            if (master_version == null)
            {
                return base.ToString();
            }
            return $"{master_version.major}.{master_version.minor}.{master_version.revision}";
        }

        public int ToInt
        {
            get
            {
                // Minor and revision are padded to 3 digits; for example, 1.2.3 gives "1002003",
                // which is 1002003. A minor or revision of 1000 or more widens its part and breaks
                // the ordering, and a major of 2148 or more overflows int.Parse.
                return int.Parse($"{master_version.major:d}{master_version.minor:d3}{master_version.revision:d3}");
            }
        }

        /// <summary>
        /// バージョン情報JSONのパース
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static VersionInfo CreateFromJson(string json)
        {
            try
            {
                var deserializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(VersionInfo));

                using (var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                {
                    // Null json, malformed text or a type mismatch all end in the catch or the as
                    // cast, giving null.
                    return deserializer.ReadObject(stream) as VersionInfo;
                }
            }
            catch (Exception)
            {
                //例外キャッチなので無視してよい
            }
            return null;
        }

        /// <summary>
        /// ローカルのCVLauncherからバージョン情報を取得
        /// </summary>
        /// <returns></returns>
        public static VersionInfo CreateLocalLauncher()
        {
            return new VersionInfo()
            {
                master_version = new Master_Version()
                {
                    major = Launcher_Major,
                    minor = Launcher_Minor,
                    revision = Launcher_Revision
                }
            };
        }

        /// <summary>
        /// JSONデータを出力します
        /// </summary>
        /// <param name="fpath"></param>
        /// <returns></returns>
        public bool WriteJson(string fpath)
        {
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(VersionInfo));
            try
            {
                using (var write = new System.IO.FileStream(fpath, System.IO.FileMode.Create))
                {
                    serializer.WriteObject(write, this);
                }

            }
            catch (Exception)
            {
                // Returns true when writing throws and false on success.
                return true;
            }
            return false;
        }

        /// <summary>
        /// バージョン情報JSONのパース
        /// </summary>
        /// <param name="fpath"></param>
        /// <returns></returns>
        public static VersionInfo CreateFromLocalJson(string fpath)
        {
            if (!System.IO.File.Exists(fpath))
            {
                // A missing file gives null without trying to read it.
                return null;
            }
            try
            {
                string json;
                using (System.IO.StreamReader sr = new System.IO.StreamReader(fpath, System.Text.Encoding.UTF8))
                {
                    json = sr.ReadToEnd();
                }

                var deserializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(VersionInfo));

                using (var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                {
                    return deserializer.ReadObject(stream) as VersionInfo;
                }
            }
            catch (Exception)
            {
                //例外キャッチなので無視してよい
            }
            return null;
        }

        public int CompareTo(VersionInfo other)
        {
            if (master_version == null || other.master_version == null)
            {
                throw new ArgumentException();
            }
            // For example, 0.0.3 against 0.1.0 gives 3 - 1000 = -997, so the local version is
            // older.
            return (ToInt - other.ToInt);
        }
    }
}
