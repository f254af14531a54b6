/*
 * Static helpers over System.IO that tolerate missing paths: reads, deletes and listings of absent
 * files or folders return an empty result or do nothing instead of failing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class AcuteIO
{
    public static bool DoesFileExists(string path)
    {
        return File.Exists(path);
    }

    public static string GetTextFromFile(string path)
    {
        if (!File.Exists(path))
            return "";

        return File.ReadAllText(path);
    }

    public static void WriteTextToFile(string path, string content)
    {
        FileInfo fileInfo = new FileInfo(path);
        // Creates any missing parent folders first, so writing to a new nested path works.
        fileInfo.Directory.Create();
        File.WriteAllText(fileInfo.FullName, content);
    }

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

	public static void ClearDirectory(string path)
	{
		// Empties the folder but keeps the folder itself; subfolders are deleted recursively.
		if (Directory.Exists(path))
		{
			DirectoryInfo di = new DirectoryInfo(path);

			foreach (FileInfo file in di.GetFiles())
			{
			    file.Delete(); 
			}
			foreach (DirectoryInfo dir in di.GetDirectories())
			{
				dir.Delete(true); 
			}
		}
	}

	public static List<string> GetAllFilePathsInFolder(string path)
	{
		if (Directory.Exists(path))
			return Directory.GetFiles(path).ToList<string>();
		//If no file is in archive return an empty list
		else return new List<string>();
	}
}
