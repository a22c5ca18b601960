namespace CyviRio.Engine.Runtime;

/// <summary>Écriture atomique : un fichier temporaire voisin remplace la cible d'un coup.</summary>
internal static class SafeFile
{
    /// <summary>Les échecs sortent en IOException ou UnauthorizedAccessException.</summary>
    public static void WriteAllText(string path, string contents)
    {
        string temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, contents);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        catch (Exception error) when (error is not (IOException or UnauthorizedAccessException))
        {
            throw new IOException(error.Message, error);
        }
        finally
        {
            try { File.Delete(temp); } catch (Exception) { }
        }
    }
}
