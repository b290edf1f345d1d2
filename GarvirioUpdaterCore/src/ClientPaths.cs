using System.IO;

namespace Garvirio.Updater.Core;

/// <summary>
/// Paths from the manifest are relative to the client folder, written with '/'. Anything that
/// could reach outside it is refused before a single file is touched.
/// </summary>
public static class ClientPaths
{
    public static void Validate(string path)
    {
        // A backslash, a root or a drive such as C: would let a path leave the client folder on
        // some system, so each of them is refused everywhere.
        if (string.IsNullOrEmpty(path) || path.Contains('\\') || Path.IsPathRooted(path) || (path.Length >= 2 && path[1] == ':'))
            throw new InvalidDataException("ruta inválida: " + path);
        foreach (var segment in path.Split('/'))
        {
            if (segment is "" or "." or "..") throw new InvalidDataException("ruta inválida: " + path);
        }
    }
}
