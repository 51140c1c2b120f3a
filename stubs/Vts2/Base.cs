// Stand-in for the host's VTS2.Base (the application clock, debug traces, time measurements) and
// the namespaces that the profile imports but takes nothing from.
using System;
using System.Diagnostics;

namespace VTS2.Base
{
   public static class Utils
   {
      /// <summary>The application's present time.</summary>
      public static DateTime DateTimeAppNow => DateTime.Now;

      public static void VtsDebug(string a_message, string a_category) => Trace.WriteLine(a_message, a_category);
   }

   /// <summary>A named time measurement that adds up the spans between each Start and Stop.</summary>
   public class TimeStat2
   {
      private readonly Stopwatch m_watch = new Stopwatch();

      public TimeStat2(string a_name)
      {
         Name = a_name;
      }

      public string Name { get; }
      public TimeSpan Elapsed => m_watch.Elapsed;

      public void Start() => m_watch.Start();

      public void Stop() => m_watch.Stop();
   }
}

namespace VTS2.Base.IO
{
   internal static class NamespacePlaceholder
   {
   }
}

namespace VTS2.Base.Data.BlockIO
{
   internal static class NamespacePlaceholder
   {
   }
}

namespace VTS2.Base.Data.SchemaRT
{
   internal static class NamespacePlaceholder
   {
   }
}

namespace VTS2.Profiles.Blocks
{
   internal static class NamespacePlaceholder
   {
   }
}

namespace VTS2.Profiles.Common
{
   internal static class NamespacePlaceholder
   {
   }
}
