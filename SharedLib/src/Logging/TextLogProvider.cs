/*
 * Log provider exported through MEF, with a new instance for each import, that writes each
 * message's ToString text to a file. Open, Close and AddMessage all take the same private lock, so
 * writes cannot overlap an open or close. Messages can be added only between Open and Close.
 */
namespace SharedLib.Logging
{
    using System;
    using System.ComponentModel.Composition;
using System.IO;
    using System.Linq;

	[Export(typeof(ILogProvider))]
	[PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class TextLogProvider : LogProviderBase
	{
		private string fileName;
		private StreamWriter writer;
		private object opLock = new object();

		public TextLogProvider(string fileName)
		{
			if (String.IsNullOrWhiteSpace(fileName))
			{
				throw new ArgumentException("FileName cannot be null or empty.");
			}

			if (Path.GetFileName(fileName) == null)
			{
				throw new ArgumentException("Invalid file name specified");
			}
			FileName = fileName;
		}

		public string FileName
		{
			get { return this.fileName; }
			protected set
			{
				this.fileName = value;
				this.RaisePropertyChanged("FileName");
			}
		}

		public override bool IsAvailable { get { return IsOpened; } }

		private StreamWriter Writer
		{
			get { return writer; }
			set { writer = value; }
		}
		public override void Open()
		{
			lock (opLock)
			{
				try
				{
					ThrowIfOpened();
					FileInfo fileInfo = new FileInfo(FileName);
					// When the file has reached 1024 * 1024 = 1,048,576 bytes or more, it is
					// deleted so logging starts a new file.
					if (fileInfo.Exists && fileInfo.Length >= 1024 * 1024)
					{
						fileInfo.Delete();
					}
					// FileMode.Append creates the file if it is missing and otherwise writes after
					// its existing content.
					FileStream fileStream = new FileStream(FileName, FileMode.Append, FileAccess.Write);
					Writer = new StreamWriter(fileStream);
					IsOpened = true;
				}
				catch (Exception)
				{
					// A failed open leaves the provider closed. The original exception is
					// rethrown, including the one from ThrowIfOpened when already open.
					IsOpened = false;
					throw;
				}	
			}
		}

		public override void Close()
		{
			lock (opLock)
			{
				try
				{
					ThrowIfNotOpened();
					Writer.Close();
					Writer = null;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					// Runs even when closing throws, so the provider always ends up marked closed.
					IsOpened = false;
				}
			}
		}

		public override void AddMessage(ILogMessage message)
		{
			lock (opLock)
			{
				ThrowIfNotOpened();
				// A null message is ignored, but only after the open check. The StreamWriter
				// buffers lines until its buffer fills or Close runs.
				if (message != null)
				{
					Writer.WriteLine(message.ToString());
				}
			}
		}
    }
}
