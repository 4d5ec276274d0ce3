namespace GardeVo.QuareVik.App.Utilities;

public static class FolderPath
{
    /// <summary>
    /// Opens the folder containing the specified file in the system file explorer.
    /// </summary>
    /// <param name="filePath">The full path to the file.</param>
    /// <returns>True if successful, false otherwise.</returns>
    public static bool OpenFolderContainingFile(string? filePath)
    {
        // Blank or null paths return false at once, before any file system call.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            // GetDirectoryName gives null for a root path and empty for a bare file name; both
            // return false.
            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }

            // Open folder in system file explorer
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.GetFullPath(directory),
                UseShellExecute = true
            });

            return true;
        }
        catch
        {
            return false;
        }
    }
}
