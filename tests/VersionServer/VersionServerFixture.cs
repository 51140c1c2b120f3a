using System;
using System.Configuration;
using System.IO;
using System.Text;
using BaseLib;
using VTS2.Profiles.VersionServer.Common;
using Xunit;

// The profiles keep their registrations in the host's one container, as in a host process, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.VersionServer
{
   /// <summary>
   /// Starts the version-server profile as the host does, once a process: with the configuration of
   /// Tests.dll.config, on an empty store folder.
   /// </summary>
   public class VersionServerFixture
   {
      private static readonly Lazy<string> _message = new Lazy<string>(() =>
      {
         var folder = ConfigurationManager.ConnectionStrings["CONNECT_STRING_VERSION_SERVER"].ConnectionString;
         if (Directory.Exists(folder))
            Directory.Delete(folder, true);
         return VtsVersionServerBase.RegisterCommon();
      });

      public VersionServerFixture()
      {
         Message = _message.Value;
      }

      /// <summary>What RegisterCommon returned.</summary>
      public string Message { get; }

      /// <summary>Writes a file through the host's resolver, checking it out first when it exists.</summary>
      public static Uri Write(string a_path, string a_text)
      {
         var uri = new Uri("vs://" + a_path);
         App.I.FileResolver.SetReadonly(uri, false);
         App.I.FileResolver.WriteAllText(uri, Encoding.UTF8, a_text);
         return uri;
      }

      /// <summary>
      /// Runs a_callback in a new application domain, as a new start of the host: with the
      /// configuration a_config (a file name, or the text of one), a_arg in its data "arg"; gives its
      /// data "result".
      /// </summary>
      public static object InNewHost(string a_config, CrossAppDomainDelegate a_callback, object a_arg = null)
      {
         if (a_config.StartsWith("<"))
         {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, a_config);
            a_config = file;
         }
         var domain = AppDomain.CreateDomain("host", null, new AppDomainSetup
         {
            ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = a_config
         });
         try
         {
            domain.SetData("arg", a_arg);
            domain.DoCallBack(a_callback);
            return domain.GetData("result");
         }
         finally
         {
            AppDomain.Unload(domain);
         }
      }
   }
}
