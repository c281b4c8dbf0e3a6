using System.Globalization;
using System.IO;

using Base;

namespace Eldelin
{
   /// <summary>
   /// A setting is a file of its name in the Settings folder of the data directory.
   /// </summary>
   public class EldelinSettings
   {
      private string _path;

      public EldelinSettings(string name)
      {
         _path = Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Settings", name);
      }

      public bool Exists
      {
         get { return File.Exists(_path); }
      }
   }

   /// <summary>
   /// A value kept across runs as the file Database/Registry/&lt;section&gt;/&lt;key&gt; of the
   /// data directory.
   /// </summary>
   public class EldelinRegistry
   {
      private string _path;

      private EldelinRegistry(string path)
      {
         _path = path;
      }

      public static EldelinRegistry Get(string section, string key)
      {
         return new EldelinRegistry(Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Database", "Registry", section, key));
      }

      public bool Exists
      {
         get { return File.Exists(_path); }
      }

      public string String
      {
         get { return File.ReadAllText(_path); }
         set {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, value);
         }
      }

      public double Double
      {
         get { return double.Parse(String, CultureInfo.InvariantCulture); }
         set { String = value.ToString("R", CultureInfo.InvariantCulture); }
      }
   }

   public class DeviceMap
   {
      public static readonly DeviceMap Instance = new DeviceMap();

      /// <summary>
      /// A stable id of this device, made on first use and kept in the registry.
      /// </summary>
      public string UploadId
      {
         get {
            lock(this)
            {
               var r = EldelinRegistry.Get("Client", "uploadid");
               if(!r.Exists)
                  r.String = System.Guid.NewGuid().ToString("N");
               return r.String;
            }
         }
      }
   }
}
