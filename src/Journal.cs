/*
 * Keeps a recovery file for an in-progress ball operation. The constructor serializes a clone of
 * the ball in a one-slot inventory, Phase rewrites the file with the current step, and Complete
 * deletes the file.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ValBallCompatibility
{
    // Writes a recovery file holding a copy of the ball item while an operation is in progress.
    internal sealed class Journal
    {
        internal readonly string PathName;
        private readonly string snapshot;

        internal Journal(string operation, ItemDrop.ItemData ball, string animalId)
        {
            string dir = Path.Combine(Paths.BepInExRootPath, "ValBallRecovery");
            Directory.CreateDirectory(dir);
            Inventory holder = new Inventory("Recovery", null, 1, 1);
            if (!holder.AddItem(ball.Clone()))
                throw new InvalidOperationException("Cannot stage recovery item.");
            ZPackage package = new ZPackage();
            holder.Save(package);
            snapshot = "ValBallCompatibility 0.1.0\nOperation=" + operation +
                "\nAnimal=" + animalId + "\nInventory=" + package.GetBase64() + "\n";
            // A UTC millisecond timestamp plus a GUID keeps file names unique even when two
            // journals start at the same moment.
            PathName = Path.Combine(dir,
                DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" +
                Guid.NewGuid().ToString("N") + ".txt");
            Phase("prepared");
        }

        internal void Phase(string phase)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(
                snapshot + "Phase=" + phase + "\n");
            // FileMode.Create truncates the file, so each phase replaces the previous contents.
            // Flush(true) pushes the bytes to disk before returning.
            using (FileStream file = new FileStream(PathName, FileMode.Create,
                FileAccess.Write, FileShare.Read))
            {
                file.Write(bytes, 0, bytes.Length);
                file.Flush(true);
            }
        }

        internal void Complete()
        {
            File.Delete(PathName);
        }
    }
}
