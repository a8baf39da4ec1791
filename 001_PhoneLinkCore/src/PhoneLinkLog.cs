namespace PhoneLink.Core;

/// <summary>
/// The link's log file: timestamped lines appended to app.log. Until Init runs nothing is written,
/// and nothing here ever throws.
/// </summary>
public static class PhoneLinkLog
{
	private static readonly object Gate = new();
	private static string? _file;

	/// <param name="dir">Null: a logs folder in the app's local data folder.</param>
	public static void Init(string app, string? dir)
	{
		try
		{
			dir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, "logs");
			Directory.CreateDirectory(dir);
			_file = Path.Combine(dir, app + ".log");
		}
		catch (Exception) { _file = null; }
	}

	public static void Info(string message) => Write("INFO ", message);
	public static void Warn(string message) => Write("WARN ", message);
	public static void Debug(string message) => Write("DEBUG", message);
	public static void Error(string message, Exception? e) => Write("ERROR", e is null ? message : $"{message}: {e}");

	private static void Write(string level, string message)
	{
		var file = _file;
		if (file is null) return;
		try
		{
			lock (Gate)
			{
				// One old file is kept, so the log never grows past about 2 MB.
				if (File.Exists(file) && new FileInfo(file).Length > 1024 * 1024) File.Move(file, file + ".old", overwrite: true);
				File.AppendAllText(file, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
			}
		}
		catch (Exception) { }
	}
}
