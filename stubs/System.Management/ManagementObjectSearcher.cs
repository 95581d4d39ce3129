// Стенд-ин WMI (System.Management) для машин без Windows: Mono его не реализует.
// Устройства машины описаны в $FN_DEVICES/<класс>.txt: блоки строк "Свойство=Значение", разделенные пустой строкой.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Выполняет запрос WMI вида "SELECT * FROM класс" по файлу $FN_DEVICES/класс.txt.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly string className;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.className = queryString.Split(' ').SkipWhile(w => !w.Equals("FROM", StringComparison.OrdinalIgnoreCase)).ElementAt(1);
        }

        public List<ManagementBaseObject> Get()
        {
            var devices = Environment.GetEnvironmentVariable("FN_DEVICES");
            var file = devices == null ? null : Path.Combine(devices, this.className + ".txt");
            var ret = new List<ManagementBaseObject>();
            if (file == null || !File.Exists(file))
                return ret;
            ManagementBaseObject current = null;
            foreach (var line in File.ReadAllLines(file))
            {
                var eq = line.IndexOf('=');
                if (eq < 0)
                {
                    current = null;
                    continue;
                }
                if (current == null)
                    ret.Add(current = new ManagementBaseObject());
                var name = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                current.Properties[name] = name == "ConfigManagerErrorCode" || name == "LastErrorCode" ? (object)uint.Parse(value) : value;
            }
            return ret;
        }
    }

    /// <summary>
    /// Объект WMI: значения свойств по имени, null для отсутствующих.
    /// </summary>
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// An unknown property gives null in this stub, whereas the real System.Management indexer
        /// throws ManagementException.
        /// </summary>
        public object this[string propertyName] => this.Properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementException : Exception
    {
    }
}
