// Stand-in for WPF's System.Windows.Media.MediaPlayer (PresentationCore.dll), which Mono does not
// have: without it the customer display (004) dies with a TypeLoadException on its first queue
// poll. Built as an unsigned PresentationCore 4.0.0.0 and copied beside CustomerDisplay.exe when
// not building on Windows; Mono loads it in place of the real assembly. It plays no sound: Play
// writes the opened clip's path to standard output and ends it at once.
using System;
using System.IO;

namespace System.Windows.Media
{
    public sealed class MediaPlayer
    {
        private Uri _source;

        public double Volume { get; set; }
        public event EventHandler MediaEnded;
        public event EventHandler<ExceptionEventArgs> MediaFailed;

        public void Open(Uri source) { _source = source; }

        public void Play()
        {
            string path = _source == null ? "" : _source.LocalPath;
            if (!File.Exists(path))
            {
                MediaFailed?.Invoke(this, new ExceptionEventArgs(new FileNotFoundException("Media file not found.", path)));
                return;
            }
            Console.WriteLine(path);
            MediaEnded?.Invoke(this, EventArgs.Empty);
        }

        public void Stop() { }

        public void Close() { _source = null; }
    }

    public sealed class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception errorException) { ErrorException = errorException; }

        public Exception ErrorException { get; }
    }
}
