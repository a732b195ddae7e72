/*
 * Reports whether a process named PELTENIX is running and whether BERSYS.DBF in the given folder
 * can be opened exclusively for read-write, together with a German status message. The file check
 * picks the message first. The process flag only changes the wording when exclusive access works.
 */
using System.Diagnostics;

namespace BravaRix.Core;

public static class PeltenixEnvironmentProbe
{
    public static EnvironmentStatus Check(string databaseFolder)
    {
        var peltenixProcessExists = Process.GetProcesses().Any(process =>
        {
            // Reading ProcessName can throw for processes that have exited or can't be inspected,
            // so those count as non-matches.
            try
            {
                return string.Equals(process.ProcessName, "PELTENIX", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        });

        var filePath = Path.Combine(databaseFolder, "BERSYS.DBF");
        var exclusiveAccessAvailable = false;
        try
        {
            // FileShare.None fails while any other handle is open, and a missing file fails too.
            // The stream is disposed at once, so the check leaves no lock behind.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            exclusiveAccessAvailable = true;
        }
        catch
        {
            exclusiveAccessAvailable = false;
        }

        var message = !exclusiveAccessAvailable
            ? "Die Datenbankdateien sind nicht exklusiv verfügbar. Bitte PELTENIX schließen und andere Zugriffe auf den Ordner beenden."
            : peltenixProcessExists
                ? "Eine PELTENIX-Instanz wurde gefunden. Der exklusive Zugriff ist aber verfügbar."
                : "Keine laufende PELTENIX-Instanz erkannt und exklusiver Zugriff ist möglich.";

        return new EnvironmentStatus(peltenixProcessExists, exclusiveAccessAvailable, message);
    }
}
