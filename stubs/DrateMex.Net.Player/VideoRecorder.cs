// Stand-in for DrateMex.Net.Player (the check video recorder over LibVLC, not in this repository): only what
// DrateMex.Net calls. No camera: a recording is a file holding its start and stop times.
using System;
using System.IO;

namespace DrateMex.Net.Player
{
	public class VideoRecorder : IDisposable
	{
		private StreamWriter writer;

		public string FileName { get; private set; }
		public DateTime? Start { get; private set; }
		public DateTime? End { get; private set; }
		public bool IsRecording => writer != null;

		/// <summary>
		/// Starts a recording into the file; a recording already running goes on.
		/// </summary>
		public void StartRecord(string fileName)
		{
			if (IsRecording)
				return;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
			FileName = fileName;
			Start = DateTime.Now;
			End = null;
			writer = new StreamWriter(fileName);
			writer.WriteLine($"start {Start:O}");
		}

		public void StopRecord()
		{
			if (!IsRecording)
				return;
			End = DateTime.Now;
			writer.WriteLine($"stop {End:O}");
			writer.Dispose();
			writer = null;
		}

		public void Dispose()
		{
			StopRecord();
		}
	}
}
