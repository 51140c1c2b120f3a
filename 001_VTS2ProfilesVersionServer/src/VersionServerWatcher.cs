using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BaseLib;
using BaseLib.IO.VFS;

namespace VTS2.Profiles.VersionServer
{
   /// <summary>
   /// An implementation of the IFileSystemWatcher interface for use with
   /// a version server profile.
   /// </summary>
   public class VersionServerWatcher : IFileSystemWatcher, IDisposable
   {
      /// <summary>
      /// The directory we're watching.
      /// </summary>
      public Uri DirPath { get; }

      /// <summary>
      /// The name of the file we're watching.
      /// </summary>
      public string Filter { get; }

      /// <summary>
      /// Starts a polling loop that checks the file's last write time every 30 seconds and raises
      /// Changed whenever it differs from the last seen value; the loop runs until Dispose cancels
      /// the token.
      /// </summary>
      public VersionServerWatcher(Uri a_Directory, string a_filter)
      {
         DirPath = a_Directory;
         Filter = a_filter;
         _uri = VPath.Combine(DirPath.AbsoluteUri, Filter);
         // The baseline is read before the loop starts, so a write that lands before construction
         // does not raise Changed.
         _lastWriteTime = App.I.FileResolver.GetLastWriteTime(_uri);

         Task.Factory.StartNew(() =>
         {
            // The body runs once before the token is checked, and a cancellation during the sleep
            // is only noticed after the full delay has passed.
            do
            {
               DateTime lastWriteTime = App.I.FileResolver.GetLastWriteTime(_uri);
               // Any difference counts as a change, including an earlier time, such as after a
               // restore.
               if (lastWriteTime != _lastWriteTime)
               {
                  _lastWriteTime = lastWriteTime;
                  // The stored time is updated even while events are disabled, so changes made in
                  // that window are never reported later.
                  if (EnableRaisingEvents)
                     Changed?.Invoke(null, null);
               }
               Thread.Sleep(_delay);
            } while (!_cancellationTokenSource.Token.IsCancellationRequested);
         }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
      }

      public void Dispose()
      {
         // This only signals the loop to stop; Dispose does not wait for it, so one more check and
         // one more Changed may still follow.
         _cancellationTokenSource.Cancel();
      }

      /// <summary>
      /// We're not implementing the Created event.
      /// </summary>
      event FileSystemEventHandler IFileSystemWatcher.Created
      {
         // Handlers added here are dropped, so subscribers to these events are never called.
         add { }
         remove { }
      }

      /// <summary>
      /// We're not implementing the Deleted event.
      /// </summary>
      event FileSystemEventHandler IFileSystemWatcher.Deleted
      {
         add { }
         remove { }
      }

      /// <summary>
      /// We're not implementing the Renamed event.
      /// </summary>
      event RenamedEventHandler IFileSystemWatcher.Renamed
      {
         add { }
         remove { }
      }

      /// <summary>
      /// The Changed event.
      /// </summary>
      public event FileSystemEventHandler Changed;

      private DateTime _lastWriteTime;
      private readonly Uri _uri;
      private readonly int _delay = 30000;
      private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

      public bool EnableRaisingEvents { get; set; }

      public NotifyFilters NotifyFilter { get; set; }
   }
}
