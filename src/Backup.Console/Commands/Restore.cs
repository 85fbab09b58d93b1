/*
 * Restores a backup held in an S3 bucket into a local root directory. Run checks the options,
 * turns each include or exclude filter into an absolute path under the root, and picks the backup
 * key. It reads that key's content as the hash of the top tree, then RestoreDir walks trees
 * recursively and starts one task per entry. Every object is fetched from "Objects/<hash>",
 * decrypted with the key, inflated and checked against its hash. All tasks share the Root, Key,
 * Bucket and Filters fields, which are only read once Run has set them.
 */
namespace Backup.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    using Amazon.S3;
    using Amazon.S3.Model;

    using ManyConsole;

    internal class Restore : ConsoleCommand
    {
        public Restore()
        {
            this.IsCommand("restore", "Restores a backup");

            this.HasOption("a|access-key=", "AWS Access Key", s => this.AccessKey = s);
            this.HasOption("s|secret-access-key=", "AWS Secret Access Key", s => this.SecretAccessKey = s);
            this.HasOption("b|bucket=", "AWS Bucket", s => this.Bucket = s);
            this.HasOption("r|root=", "Root Directory to restore to", s => this.Root = s);
            this.HasOption("id=", "ID of the backup to restore", s => this.ID = s);
            this.HasOption("k|key=", "Secret Encryption Key", s => this.Key = s);
            this.HasOption("i|include=", "Include path", s => this.Filters.Add(new Common.Filter { Include = true, Path = s }));
            this.HasOption("x|exclude=", "Exclude path", s => this.Filters.Add(new Common.Filter { Include = false, Path = s }));
            // This is a switch that takes no value; when it is set, an existing root is allowed
            // and unchanged files are skipped.
            this.HasOption("incremental", "Incremental restore", s => this.Incremental = true);
        }

        private string AccessKey;

        private string SecretAccessKey;

        private string Bucket;

        private string Root;

        private string ID;

        private string Key;

        /// <summary>
        /// Filters are collected in command-line order, then replaced in Run by absolute paths in a
        /// new order.
        /// </summary>
        private List<Common.Filter> Filters = new List<Common.Filter>();

        private bool Incremental;

        /// <summary>
        /// Access to the timer is done under a lock on this object.
        /// </summary>
        private Stats stats = new Stats();

        private class Stats
        {
            public Stopwatch Timer = new Stopwatch();
        }

        public override int Run(string[] remainingArguments)
        {
            lock (this.stats)
            {
                this.stats.Timer.Start();
            }

            // Validate the command line parameters given by the user
            if (string.IsNullOrEmpty(AccessKey))
            {
                throw new ArgumentException("AWS Access Key is unspecified.", "access-key");
            }

            if (string.IsNullOrEmpty(SecretAccessKey))
            {
                throw new ArgumentException("AWS Secret Access Key is unspecified.", "secret-access-key");
            }

            if (string.IsNullOrEmpty(Bucket))
            {
                throw new ArgumentException("AWSBucket is unspecified.", "bucket");
            }

            if (string.IsNullOrEmpty(Root))
            {
                throw new ArgumentException("Restore directory is unspecified", "root");
            }

            // An existing root must be empty unless the restore is incremental, because
            // incremental restores compare files that are already there.
            if (Directory.Exists(Root) && (Directory.EnumerateFiles(Root).Any() || Directory.EnumerateDirectories(Root).Any()) && !this.Incremental)
            {
                throw new Exception(string.Format("Restore directory \"{0}\" is not empty!", Root));
            }

            // The full path is needed because RestoreFile cuts Root's length off each file path to
            // print it.
            Root = Path.GetFullPath(Root);
            // Filter paths are taken relative to Root with '/' turned into '\', then ordered
            // longest first, with excludes before includes on equal length (false sorts before
            // true). For example, with root C:\r, "docs" and "docs/tmp" become C:\r\docs and
            // C:\r\docs\tmp, and the second one comes first.
            Filters = Filters
                .Select(filter => new Common.Filter { Include = filter.Include, Path = Path.GetFullPath(Path.Combine(Root, filter.Path.Replace('/', '\\'))) })
                .OrderByDescending(filter => filter.Path.Length)
                .ThenBy(filter => filter.Include)
                .ToList();

            using (var client = new AmazonS3Client(AccessKey, SecretAccessKey))
            {
                // Figure out the backup we want to restore from
                if (string.IsNullOrEmpty(ID))
                {
                    // With no ID given, the key under "Backups/" that sorts highest is chosen; it
                    // is null when the listing is empty.
                    ID = client.ListObjects(new ListObjectsRequest { BucketName = Bucket, Prefix = "Backups/", MaxKeys = 1000000 })
                        .S3Objects
                        .Select(obj => obj.Key)
                        .OrderByDescending(obj => obj)
                        .FirstOrDefault();
                }
                else
                {
                    ID = string.Format("Backups/{0}", ID);
                }

                // This catches an empty bucket, where FirstOrDefault returned null.
                if (string.IsNullOrEmpty(ID))
                {
                    throw new Exception("There are no backups to restore from.");
                }

                using (var response = client.GetObject(new GetObjectRequest { BucketName = Bucket, Key = ID }))
                using (var stream = new MemoryStream())
                {
                    response.ResponseStream.CopyTo(stream);
                    stream.Seek(0, SeekOrigin.Begin);

                    // GetBuffer may be longer than the data written, so only Length bytes are
                    // decoded. The backup object's text becomes the root tree hash and replaces
                    // ID.
                    ID = Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
                }

                // Restore the backup
                Task
                    .Factory
                    .StartNew(() => RestoreDir(client, Root, ID), TaskCreationOptions.LongRunning)
                    .Wait();

                // Errors thrown by any restore task reach this point wrapped in an
                // AggregateException from Wait, so the time is printed only on success.
                lock (this.stats)
                {
                    Console.Out.WriteLine("Time taken: {0:hh\\:mm\\:ss}", this.stats.Timer.Elapsed);
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Downloads a tree object into memory, reads it as an ObjectSpec array and restores every
        /// entry in parallel. It does not create directories itself, so a tree with no included
        /// files leaves no folder on disk.
        /// </summary>
        private void RestoreDir(AmazonS3Client client, string path, string treeHash)
        {
            var objects = default(ObjectSpec[]);
            
            using (var stream = new MemoryStream())
            {
                try
                {
                    DownloadObject(client, stream, treeHash);
                }
                catch (HashMismatchException e)
                {
                    // The error is wrapped so that it names the directory whose tree failed
                    // verification.
                    throw new Exception(string.Format("Hash mismatch for tree object \"{0}\"", path), e);
                }

                // DownloadObject leaves the stream at position 0, so deserialization starts at the
                // beginning.
                objects = (ObjectSpec[])Common.TreeSerializer.Deserialize(stream);
            }

            // ToArray starts every entry's task at once. An unknown type throws while ToArray is
            // running, which ends this RestoreDir.
            var tasks = objects
                .Select(objectSpec =>
                    {
                        switch (objectSpec.Type)
                        {
                            case ObjectType.Blob:
                                return Task.Factory.StartNew(() => RestoreFile(client, Path.Combine(path, objectSpec.Name), objectSpec.Hash));
                            case ObjectType.Tree:
                                return Task.Factory.StartNew(() => RestoreDir(client, Path.Combine(path, objectSpec.Name), objectSpec.Hash));
                            default:
                                throw new Exception(string.Format("Unknown object type \"{0}\" for \"{1}\"", objectSpec.Type, Path.Combine(path, objectSpec.Name)));
                        }
                    })
                .ToArray();

            // If any file or subtree fails, the faults come out of this call as an
            // AggregateException.
            Task.WaitAll(tasks);
        }

        private void RestoreFile(AmazonS3Client client, string path, string fileHash)
        {
            // Filters apply to files only; trees are always walked.
            if (Common.Filter.IncludePath(Filters, path))
            {
                // The printed path is relative to Root. For example, Root C:\r (length 4) and path
                // C:\r\a\b.txt give Substring(5), which is "a\b.txt".
                Console.WriteLine("Processing {0}...", path.Substring(this.Root.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                if (this.Incremental)
                {
                    if (File.Exists(path))
                    {
                        // The local file is hashed with the same Key that DownloadObject uses to
                        // verify, so an unchanged file gives a string equal to fileHash.
                        if (FileHash(path).ToStringHash() == fileHash)
                        {
                            // No need to re-restore this file!
                            return;
                        }
                    }
                }

                Console.WriteLine("Restoring {0}...", path.Substring(this.Root.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                // FileMode.Create truncates any existing file and opens it for reading and
                // writing. DownloadObject needs both, because it rereads the written content to
                // hash it.
                using (var stream = File.Open(path, FileMode.Create))
                {
                    try
                    {
                        DownloadObject(client, stream, fileHash);
                    }
                    catch (HashMismatchException e)
                    {
                        throw new Exception(string.Format("Hash mismatch for file \"{0}\"", path), e);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the plain content of the object named by hash into the stream, verifies it, and
        /// leaves the stream rewound to 0. The stream must be writable, readable and seekable.
        /// </summary>
        private void DownloadObject(AmazonS3Client client, Stream stream, string hash)
        {
            using (var response = client.GetObject(new GetObjectRequest { BucketName = Bucket, Key = string.Format("Objects/{0}", hash) }))
            {
                // The stored bytes are decrypted first, using the hash to form the IV, and then
                // inflated.
                using (var inflater = new DeflateStream(Crypto.Decrypt(response.ResponseStream, Key, hash), CompressionMode.Decompress))
                {
                    inflater.CopyTo(stream);
                }

                // CopyTo left the position at the end, so the stream is rewound before hashing.
                stream.Seek(0, SeekOrigin.Begin);

                if (Crypto.Hash(stream, Key).ToStringHash() != hash)
                {
                    throw new HashMismatchException(string.Format("Hash mismatch for object \"{0}\"", hash));
                }

                // The stream is rewound again so that callers read from the start.
                stream.Seek(0, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// This uses the same Crypto.Hash as DownloadObject, so the result can be compared with an
        /// object's hash.
        /// </summary>
        private byte[] FileHash(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Crypto.Hash(stream, Key);
            }
        }
    }
}
