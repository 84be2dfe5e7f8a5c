using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MELVENIX.One.Compute.Core.Utilities;

public static class FileHelper
{
	/// <summary>
	///		The prefix to use for paths to enable long paths in Windows: https://docs.microsoft.com/en-us/windows/win32/fileio/naming-a-file?redirectedfrom=MSDN#win32-file-namespaces.
	/// </summary>
	public const string DosDevicePathPrefix = @"\\?\";

	/// <summary>
	///		<c>true</c> if the path has enabled long path support (path length is > 255 characters on Windows); otherwise <c>false</c>.
	/// </summary>
	public static bool IsLongPath(string path)
	{
		// The prefix check is case-sensitive and exact; a path already given in full form counts
		// as long.
		return path.StartsWith(DosDevicePathPrefix);
	}

	/// <summary>
	///		Gets the path with long path support (path length is > 255 characters on Windows).<br/>
	///		NOTE: Has no effect on Linux.
	/// </summary>
	/// <param name="path">The file path.</param>
	/// <returns>A full path to the file, ensuring long path support.</returns>
	public static string GetLongPathIfNeeded(string path)
	{
		// Linux returns the input unchanged, including null or empty, before the checks below run.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return path;

		// On other platforms, null or empty input gives null.
		if (string.IsNullOrEmpty(path)) return null;

		// Paths up to 200 characters are left alone, leaving room under the 255 limit before the
		// prefix is needed.
		if (path.Length <= 200) return path;

		if (path.StartsWith(DosDevicePathPrefix)) return path;

		// "\.\" segments are removed because the prefixed form does no path normalisation.
		return (DosDevicePathPrefix + path).Replace("\\.\\", "\\");
	}

	public static void DeleteFileIfExists(string path)
	{
		try
		{
			path = GetLongPathIfNeeded(path);
			if (!File.Exists(path)) return;

			Log("DeleteFileIfExists; Deleting file '" + path + "'.");
			// The attributes are reset first because File.Delete fails on read-only files.
			File.SetAttributes(path, FileAttributes.Normal);
			File.Delete(path);
		}
		catch (UnauthorizedAccessException)
		{
			// File.SetAttributes failed due to unauthorized access.
			Log("DeleteFileIfExists; ERROR: Failed to delete file '" + path + "'. Unauthorized access!");
		}
		catch (Exception ex)
		{
			Log($"{nameof(DeleteFileIfExists)}; ERROR: {ex}");
			// Any other failure is rethrown as ArgumentException with the full exception text, and
			// the original exception is not kept as the inner exception.
			throw new ArgumentException(ex.ToString(), nameof(path));
		}
	}

	/// <summary>
	///     Checks the given file path and makes sure that the directories that contain it exist. If they don't exist, creates
	///     them.
	///     Throws if the file cannot be created.
	/// </summary>
	public static void CreateDirectoryForFileIfNotExists(string filePath)
	{
		try
		{
			// Directory.GetParent returns null for a root path, so the FullName access throws and
			// is logged and rethrown below.
			var dest = Directory.GetParent(filePath).FullName;

			if (!Directory.Exists(dest))
			{
				Directory.CreateDirectory(dest);
			}
		}
		catch (Exception ex)
		{
			Log($"Unable to create directory. ERROR: {ex}");
			throw;
		}
	}

	/// <summary>
	///     Swaps all altDirectorySeparators with directorySeparators in the given path string.
	/// </summary>
	/// <param name="path"> The string to process</param>
	public static string MakeDirectorySeparatorsConsistent(string path)
	{
		// Empty input gives null rather than an empty string.
		return string.IsNullOrEmpty(path) ? null : path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
	}

	/// <summary>
	///     Gets local file checksum base 64 encoded as string.
	/// </summary>
	/// <param name="path"> Path to the file who's checksum is required.</param>
	public static string? GetLocalFileCheckSum(string path)
	{
		try
		{
			using var fileStream = new FileStream(GetLongPathIfNeeded(path), FileMode.Open, FileAccess.Read);
			using var md5 = MD5.Create();
			// The MD5 hash is used here as a content checksum.
			return Convert.ToBase64String(md5.ComputeHash(fileStream));
		}
		catch (Exception ex)
		{
			Log($"{nameof(GetLocalFileCheckSum)} {ex}");
			// Failure gives an empty string, not null, even though the return type allows null.
			return string.Empty;
		}
	}

	/// <summary>
	///     Gets the length of a local file.
	/// </summary>
	/// <param name="path"> File path which length is required.</param>
	public static long GetLocalFileLength(string path)
	{
		try
		{
			return new FileInfo(GetLongPathIfNeeded(path)).Length;
		}
		catch (Exception ex)
		{
			Log($"{nameof(GetLocalFileLength)} {ex}");
			// Returns -1 on any failure, including a missing file.
			return -1;
		}
	}

	private static void Log(string message)
	{
		Console.WriteLine(GetLogPrefix() + message);
	}

	private static string GetLogPrefix()
	{
		return GetTimestamp() + "\t";
	}

	private static string GetTimestamp()
	{
		return $"{DateTime.UtcNow:HH:mm:ss} GMT";
	}
}
