/*
 * Writes log records to daily files beside a base file name, rolling to a numbered file when one
 * grows past a size limit and deleting the oldest when a file-count limit is reached. Each Publish
 * checks the level, then RotateLog decides whether ProceedLogRotation must close the current
 * writer and open the next file, and the line is written and flushed at once. For base name
 * app.log the files are app_<yyyyMMdd>.log, then app_<yyyyMMdd>_01.log, _02 and so on.
 */
namespace Cylarel.Server
{
using System;
using System.IO;

  public class FileLogListener: AbstractLogListener
  {
    private string           logFilePath;
    private string           baseFileName;
    /// <summary>
    /// Zero means no limit on the number of files kept.
    /// </summary>
    private uint             maxFilesCount = 0;
    /// <summary>
    /// 4,194,304 bytes (4 MiB); a file is rotated once its length exceeds this.
    /// </summary>
    private long             maxFileSize = 4194304;
    /// <summary>
    /// This is the suffix number of the current day's file, and 0 means the unnumbered name.
    /// </summary>
    private int 						 dateFileIndex = 0;
    private FileInfo         logFileInfo = null;
    private StreamWriter     writer = null;

    /// <summary>
    /// The path is split into an absolute folder and a bare file name. Every other constructor
    /// starts here, with the base defaults of DefaultLogFormatter and INFORMATION, and then
    /// overrides formatter, level or limits.
    /// </summary>
    public FileLogListener(string baseFileName)
    {
      logFilePath = Path.GetDirectoryName(Path.GetFullPath(baseFileName));
      this.baseFileName = Path.GetFileName(baseFileName);
    }
    public FileLogListener(string baseFileName, uint maxFilesCount): this(baseFileName)
    {
      this.maxFilesCount = maxFilesCount;
    }
    public FileLogListener(string baseFileName, uint maxFilesCount, long maxFileSize): this(baseFileName, maxFilesCount)
    {
      this.maxFileSize = maxFileSize;
    }
     public FileLogListener(string baseFileName, long maxFileSize): this(baseFileName)
    {
      this.maxFileSize = maxFileSize;
    }
    public FileLogListener(string baseFileName, ILogFormatter formatter): this(baseFileName)
    {
      this.formatter = formatter;
    }
    public FileLogListener(string baseFileName, ILogFormatter formatter, uint maxFilesCount): this(baseFileName, maxFilesCount)
    {
      this.formatter = formatter;
    }
    public FileLogListener(string baseFileName, ILogFormatter formatter, uint maxFilesCount, long maxFileSize): this(baseFileName, maxFilesCount, maxFileSize)
    {
      this.formatter = formatter;
    }
     public FileLogListener(string baseFileName, ILogFormatter formatter, long maxFileSize): this(baseFileName, maxFileSize)
    {
      this.formatter = formatter;
    }
    public FileLogListener(string baseFileName, LogLevel level): this(baseFileName)
    {
      this.level = level;
    }
    public FileLogListener(string baseFileName, LogLevel level, uint maxFilesCount): this(baseFileName, maxFilesCount)
    {
      this.level = level;
    }
    public FileLogListener(string baseFileName, LogLevel level, uint maxFilesCount, long maxFileSize): this(baseFileName, maxFilesCount, maxFileSize)
    {
      this.level = level;
    }
     public FileLogListener(string baseFileName, LogLevel level, long maxFileSize): this(baseFileName, maxFileSize)
    {
      this.level = level;
    }
    public FileLogListener(string baseFileName, LogLevel level, ILogFormatter formatter): this(baseFileName, formatter)
    {
      this.level = level;
    }
    public FileLogListener(string baseFileName, LogLevel level, ILogFormatter formatter, uint maxFilesCount): this(baseFileName, formatter, maxFilesCount)
    {
      this.level = level;
    }
    public FileLogListener(string baseFileName, LogLevel level, ILogFormatter formatter, uint maxFilesCount, long maxFileSize): this(baseFileName, formatter, maxFilesCount, maxFileSize)
    {
      this.level = level;
    }
     public FileLogListener(string baseFileName, LogLevel level, ILogFormatter formatter, long maxFileSize): this(baseFileName, formatter, maxFileSize)
    {
      this.level = level;
    }

    ~FileLogListener()
    {
      // writer is set together with logFileInfo, so a listener that never published has nothing to
      // close.
      if (logFileInfo != null)
      {
        try
        {
          writer.Close();
        }
        catch (ObjectDisposedException)
        {
          // The file stream may be finalized before its writer.
        }
      }
    }

		private void ProceedLogRotation()
		{
			DirectoryInfo dirInfo;

			if (logFileInfo != null)
			{
				writer.Flush();
				writer.Close();
			}
			dirInfo = new DirectoryInfo(logFilePath);
			// Only this log's own files count and go, not the other files in its folder.
			string pattern = Path.GetFileNameWithoutExtension(baseFileName) + "_*" + Path.GetExtension(baseFileName);
			// One file, the oldest by creation time, is removed per rotation, making room for the
			// file about to be opened.
			if (maxFilesCount > 0 && dirInfo.GetFiles(pattern).Length >= maxFilesCount)
			{
				FileInfo oldestFileInfo = null;

				foreach (FileInfo fileInfo in dirInfo.GetFiles(pattern))
				{
					// A file whose creation time cannot be read is skipped rather than ending the
					// search.
					try
					{
					if (oldestFileInfo == null || oldestFileInfo.CreationTime > fileInfo.CreationTime)
					{
						oldestFileInfo = fileInfo;
					}
					}
					catch(System.IO.IOException){}
				}
				oldestFileInfo.Delete();
			}

			string logFileName;
			String dateStr = "_" + DateTime.Now.ToString("yyyyMMdd");
							logFileName = logFilePath + Path.DirectorySeparatorChar + 
														 Path.GetFileNameWithoutExtension(baseFileName) + 
														 dateStr +
														 Path.GetExtension(baseFileName);

			if (logFileInfo != null)
			{
			  // Rotating away from a file made today means it grew too big, so the next number is
			  // used: index 1 gives "_01". A file from an earlier day means the day changed, and
			  // the plain date name is used.
			  if (logFileInfo.CreationTime.Date == DateTime.Now.Date)
				{
					dateFileIndex++;
					dateStr += "_" + dateFileIndex.ToString("00");
				}
				else
				{
					dateFileIndex = 0;
				}
			}
			else
			{
				// At start, today's plain file is reused if it is missing or within the limit.
				// Otherwise the loop tries _01, _02 and so on, stopping at the first name that is
				// missing or still under the limit, so a restart appends to the first file with
				// room.
				if (File.Exists(logFileName) && new FileInfo(logFileName).Length > maxFileSize)
				{
					dateFileIndex = 1;
					while (dateFileIndex <= Int32.MaxValue)
					{
						dateStr = "_" + DateTime.Now.ToString("yyyyMMdd") + "_" + dateFileIndex.ToString("00");
						logFileName = logFilePath + Path.DirectorySeparatorChar + 
													 Path.GetFileNameWithoutExtension(baseFileName) + 
													 dateStr +
													 Path.GetExtension(baseFileName);
						if (!File.Exists(logFileName) || new FileInfo(logFileName).Length < maxFileSize)
						{
							break;
						}
						dateFileIndex++;
					}
				}
				else
				{
					dateFileIndex = 0;
				}
			}
			logFileName = logFilePath + Path.DirectorySeparatorChar + 
					              Path.GetFileNameWithoutExtension (baseFileName) + 
					              dateStr +
					              Path.GetExtension(baseFileName);
			// FileMode.Append creates the file when it is missing, so a new name needs no separate
			// create step.
			logFileInfo = new FileInfo(logFileName);
			// Shared, so that another listener on the same file (a script run again) appends too.
			writer = new StreamWriter(logFileInfo.Open(FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
		}
    
		private void RotateLog()
    {
      if (logFileInfo != null)
      {
        // FileInfo keeps the length and times read earlier, so without Refresh the size check
        // would never see the file grow.
        logFileInfo.Refresh();
        // Rotation happens on overflow or when the file's creation day is no longer today, so the
        // first record after midnight starts a new file.
        if (logFileInfo.Length > maxFileSize
            || logFileInfo.CreationTime.Date != DateTime.Now.Date)
        {
          ProceedLogRotation();
        }
      }
      else 
      {
        // The first publish opens a file; until then writer is null.
        ProceedLogRotation();
      }
    }
    public override void Publish(LogRecord record)
    {
      if (CheckLevel(record))
      {
        RotateLog();
        // The stream is shared with other writers, so seeking to the end first keeps each line
        // after whatever they appended.
        writer.BaseStream.Seek(0, SeekOrigin.End);
        writer.WriteLine(formatter.Format(record));
        // Each record is flushed at once, so the file holds every published line even if the
        // writer is never closed.
        writer.Flush();
      }
    }
  }
}
