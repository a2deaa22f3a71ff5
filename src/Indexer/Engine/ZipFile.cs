/*
 * Packs a folder's files into a zip archive and unpacks an archive back into a folder, counting
 * progress in uncompressed bytes. Both directions first sum the file lengths to open the progress
 * range, then copy each file through Copy. Copy steps progress after every buffer and throws
 * OperationCanceledException once a step answers false. Progress is closed in a finally block, so
 * it closes on cancel and on error too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Indexer.Engine
{
    /// <summary>
    /// An index archive: one zip holding the files of an index store, side by side. Progress
    /// counts bytes, and a step that answers false stops the job.
    /// </summary>
    public static class ZipFile
    {
        private const int BufferLength = 64 * 1024;

        /// <summary>
        /// Writes every file the feeder names (full paths) into a new archive, by file name.
        /// </summary>
        public static void Create(IProgress progress, string fileName, IEnumerable<string> feeder)
        {
            List<FileInfo> files = new List<FileInfo>();
            // The range is the sum of the uncompressed lengths; for example, files of 100 and 300
            // bytes open the range 0..400.
            ulong total = 0;
            foreach (string item in feeder)
            {
                FileInfo info = new FileInfo(item);
                files.Add(info);
                total += (ulong)info.Length;
            }

            // CreateNew throws when the file already exists, so an existing archive is not written
            // over here.
            using (FileStream stream = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                progress.Open(0, total);
                try
                {
                    // The running count is shared by all files, so the position keeps rising from
                    // file to file instead of restarting at zero.
                    ulong done = 0;
                    foreach (FileInfo info in files)
                    {
                        // Each entry keeps only the file's name, and Extract joins that name back
                        // onto its target folder.
                        ZipArchiveEntry entry = archive.CreateEntry(info.Name);
                        entry.LastWriteTime = info.LastWriteTime;
                        using (Stream input = info.OpenRead())
                        using (Stream output = entry.Open())
                            Copy(progress, input, output, ref done);
                    }
                }
                finally
                {
                    progress.Close();
                }
            }
        }

        /// <summary>
        /// Unpacks an archive into a folder, keeping each file's time.
        /// </summary>
        public static void Extract(IProgress progress, string fileName, string folder)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                ulong total = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                    total += (ulong)entry.Length;

                progress.Open(0, total);
                try
                {
                    ulong done = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.Combine(folder, entry.Name);
                        using (Stream input = entry.Open())
                        using (Stream output = new FileStream(target, FileMode.Create, FileAccess.Write))
                            Copy(progress, input, output, ref done);
                        // The time is set after the output stream has been disposed, so the final
                        // write does not replace it.
                        File.SetLastWriteTime(target, entry.LastWriteTime.DateTime);
                    }
                }
                finally
                {
                    progress.Close();
                }
            }
        }

        /// <summary>
        /// Copies in 64 KiB buffers and steps progress with the running total after each one. The
        /// count is passed by ref so it carries over from one file to the next.
        /// </summary>
        private static void Copy(IProgress progress, Stream input, Stream output, ref ulong done)
        {
            byte[] buffer = new byte[BufferLength];
            int length;
            while ((length = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, length);
                done += (ulong)length;
                Tools.ThrowExceptionIfInterrupted(progress.Step(done));
            }
        }
    }
}
