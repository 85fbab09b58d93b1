using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Amazon.S3;
using Amazon.S3.Model;
using ManyConsole;

namespace Backup.Commands
{
	class Common
	{
		// The fixed root name and empty namespace keep the XML bytes dependent only on the entries,
		// so identical directories give identical hashes and are stored once. One serializer
		// serves every tree: this constructor form builds a new one each time it is called.
		public static readonly XmlSerializer TreeSerializer = new XmlSerializer(typeof(ObjectSpec[]), null, null, new XmlRootAttribute("Objects"), String.Empty);

		public class Filter
		{
			public bool Include;
			public string Path;

			public static bool IncludePath(IEnumerable<Filter> filters, string path)
			{
				// The first filter whose path is this path or one of its folders decides, and a path
				// that no filter matches is included. Run sorts the list longest path first, so the
				// most specific filter wins.
				var separator = System.IO.Path.DirectorySeparatorChar;
				var match = filters.FirstOrDefault(filter => (path + separator).StartsWith(filter.Path.TrimEnd(separator) + separator, StringComparison.OrdinalIgnoreCase));
				return match == null || match.Include;
			}
		}
	}

	class Backup : ConsoleCommand
	{
		string AccessKey;
		string SecretAccessKey;
		string Bucket;
		string Root;
		string Region;
		string Key;
		List<Common.Filter> Filters;

		/// <summary>
		/// Updated from concurrent tasks, so it is only read or written under lock(stats).
		/// </summary>
		class Stats
		{
			public Stopwatch Timer = new Stopwatch();
			public long TotalFiles;
			public long TotalFileSize;
			public long TotalSizeUploaded;
		}
		Stats stats;

		LimitedConcurrencyLevelTaskScheduler Scheduler;
		/// <summary>
		/// Hashes already known to be stored under "Objects/", shared by all tasks and only touched
		/// under its own lock.
		/// </summary>
		HashSet<string> uploadedObjects;

		public Backup()
		{
			this.Filters = new List<Common.Filter>();
			this.stats = new Stats();
			// At most five backup tasks run at once, whether they are directories or files.
			this.Scheduler = new LimitedConcurrencyLevelTaskScheduler(5);
			this.uploadedObjects = new HashSet<string>();

			IsCommand("backup", "Performs a backup");

			HasOption("a|access-key=", "AWS Access Key", s => AccessKey = s);
			HasOption("s|secret-access-key=", "AWS Secret Access Key", s => SecretAccessKey = s);
			HasOption("b|bucket=", "AWS Bucket", s => Bucket = s);
			HasOption("r|root=", "Root Directory to backup", s => Root = s);
			HasOption("e|region=", "AWS Region", s => Region = s);
			HasOption("k|key=", "Secret Encryption Key", s => Key = s);
			HasOption("i|include=", "Include path", s => { Filters.Add(new Common.Filter { Include = true, Path = s }); });
			HasOption("x|exclude=", "Exclude path", s => { Filters.Add(new Common.Filter { Include = false, Path = s }); });
		}

		public override int Run(string[] remainingArguments)
		{
			var startTime = DateTime.Now;

			lock (stats)
				stats.Timer.Start();

			if (string.IsNullOrEmpty(AccessKey))
				throw new ArgumentException("AWS Access Key is unspecified.", "access-key");
			if (string.IsNullOrEmpty(SecretAccessKey))
				throw new ArgumentException("AWS Secret Access Key is unspecified.", "secret-access-key");
			if (string.IsNullOrEmpty(Bucket))
				throw new ArgumentException("AWSBucket is unspecified.", "bucket");
			if (string.IsNullOrEmpty(Root))
				throw new ArgumentException("Root Directory is unspecified", "root");
			if (!Directory.Exists(Root))
				throw new Exception(string.Format("Unable to find Root Directory \"{0}\"", Root));

			// A full path makes the filter paths and the prefix cut in BackupFile line up with the
			// enumerated file paths.
			Root = Path.GetFullPath(Root);

			// Filters resolve against Root, for example Root C:\data with "docs/old" gives
			// C:\data\docs\old. Exclusions sort ahead of inclusions at equal length, so an exclude
			// wins a tie.
			Filters = Filters.Select(filter => new Common.Filter
			{
				Include = filter.Include,
				Path = Path.GetFullPath(Path.Combine(Root, filter.Path.Replace('/', '\\')))
			}).OrderByDescending(filter => filter.Path.Length).ThenBy(filter => filter.Include).ToList();

			using (var client = new AmazonS3Client(AccessKey, SecretAccessKey))
			{
				// create the bucket (will fail if it already exists, but that is OK)
				try
				{
					client.PutBucket(new PutBucketRequest { BucketName = Bucket, BucketRegionName = Region });
				}
				catch (AmazonS3Exception ex)
				{
					// A bucket we already own is fine to reuse. Any other failure, such as a name
					// owned by someone else, stops the run.
					if (ex.ErrorCode != "BucketAlreadyOwnedByYou")
						throw;
				}

				// pre-load all existing objects so we can quickly check if they exist before trying to upload them
				var result = client.ListObjects(new ListObjectsRequest { BucketName = Bucket, Prefix = "Objects/", MaxKeys = 1000000 });
				// The prefix is stripped so entries match the bare hash held in ObjectSpec.Hash.
				lock (uploadedObjects)
					uploadedObjects.UnionWith(result.S3Objects.Select(obj => obj.Key.Substring("Objects/".Length)));

				var backup = Task.Factory.StartNew(() => BackupDir(client, Root), CancellationToken.None, TaskCreationOptions.None, Scheduler);
				backup.Wait();

				// Null means no file anywhere under Root passed the filters.
				if (backup.Result == null)
				{
					Console.Out.WriteLine("Nothing found to back up!");
				}
				else
				{
					using (var stream = new MemoryStream())
					{
						// The snapshot body is just the root tree hash as UTF-8 text. Its key is
						// the UTC start time to the second, so two runs starting in the same
						// second share a key.
						var bytes = Encoding.UTF8.GetBytes(backup.Result.Hash);
						stream.Write(bytes, 0, bytes.Length);
						stream.Seek(0, SeekOrigin.Begin);

						var backupRequest = new PutObjectRequest
						{
							BucketName = Bucket,
							InputStream = stream,
							Key = string.Format("Backups/{0:yyyyMMddHHmmss}", startTime.ToUniversalTime()),
						};

						lock (stats)
							stats.TotalSizeUploaded += stream.Length;

						client.PutObject(backupRequest);
					}
				}

				lock (stats)
				{
					Console.Out.WriteLine("Total files: {0:##,0}", stats.TotalFiles);
					Console.Out.WriteLine("Total backup size: {0}", stats.TotalFileSize.ToStringSize());
					Console.Out.WriteLine("Data uploaded: {0}", stats.TotalSizeUploaded.ToStringSize());
					Console.Out.WriteLine("Time taken: {0:hh\\:mm\\:ss}", stats.Timer.Elapsed);
				}
			}

			return 0;
		}

		ObjectSpec BackupDir(AmazonS3Client client, string path)
		{
			// find all the directories in this directory and calculate their object specs
			var directoryTasks = Directory.EnumerateDirectories(path)
				.Select(dir => Task.Factory.StartNew(() => BackupDir(client, dir), CancellationToken.None, TaskCreationOptions.AttachedToParent, Scheduler)).ToArray();

			// find all the files in the directory and that they match any of the specified filters and calculate their spec
			var fileTasks = Directory.EnumerateFiles(path)
				.Where(file => Common.Filter.IncludePath(Filters, file))
				.Select(file => Task.Factory.StartNew(() => BackupFile(client, file), CancellationToken.None, TaskCreationOptions.AttachedToParent, Scheduler)).ToArray();

			// wait for all the tasks to finish
			Task.WaitAll(directoryTasks.Concat(fileTasks).ToArray());

			// turn the results into a list, make sure no tasks returned a null result, and sort by name
			// the sort is important because we use the resulting hash as our unique directory identifier so need to be able to reproduce it exactly
			var results = directoryTasks.Concat(fileTasks).Select(obj => obj.Result).Where(result => result != null).OrderBy(result => result.Name).ToArray();

			// if the directory contained no file and no sub-directories that were uploaded, don't create an object for this backup
			if (!results.Any())
				return null;

			using (var stream = new MemoryStream())
			{
				// write the whole directory spec out to a memory stream
				var namespaces = new XmlSerializerNamespaces();
				namespaces.Add("", "");
				Common.TreeSerializer.Serialize(stream, results, namespaces);
				stream.Seek(0, SeekOrigin.Begin);

				// work out the hash of the directory spec (used as its unique identifier)
				var hash = Crypto.Hash(stream, Key);
				// Hashing read the stream to the end, and the upload must start from the
				// beginning.
				stream.Seek(0, SeekOrigin.Begin);

				// create the object spec and upload it
				var objectSpec = new ObjectSpec { Type = ObjectType.Tree, Name = Path.GetFileName(path), Hash = hash.ToStringHash() };
				UploadObject(client, objectSpec, stream);

				return objectSpec;
			}
		}

		ObjectSpec BackupFile(AmazonS3Client client, string path)
		{
			// The +1 drops the separator that follows Root, which may itself end in one (a drive root).
			Console.WriteLine("Processing {0}...", path.Substring(Root.TrimEnd(Path.DirectorySeparatorChar).Length + 1));

			using (var file = File.OpenRead(path))
			{
				byte[] hash = Crypto.Hash(file, Key);
				// The upload must re-read the file from the start after hashing.
				file.Seek(0, SeekOrigin.Begin);

				var objectSpec = new ObjectSpec { Type = ObjectType.Blob, Name = Path.GetFileName(path), Hash = hash.ToStringHash() };
				UploadObject(client, objectSpec, file);

				lock (stats)
				{
					stats.TotalFiles++;
					// Every included file is counted, even when its content was already stored.
					stats.TotalFileSize += new FileInfo(path).Length;
				}

				return objectSpec;
			}
		}

		void UploadObject(AmazonS3Client client, ObjectSpec objectSpec, Stream stream)
		{
			lock (uploadedObjects)
			{
				// if this object has already been uploaded, then skip
				if (uploadedObjects.Contains(objectSpec.Hash))
					return;
			}

			// check there is not already an object with this name
			var name = string.Format("Objects/{0}", objectSpec.Hash);
			// Prefix matching can return longer keys that share this prefix, so the exact key is
			// compared below.
			var result = client.ListObjects(new ListObjectsRequest { BucketName = Bucket, Prefix = name });
			
			// if there isn't, upload it
			if (!result.S3Objects.Any(obj => obj.Key == name))
			{
				// open a memory buffer for outputting the compressed data into
				var buffer = new MemoryStream();
				// Data is compressed first and then encrypted. The deflate stream leaves the
				// cipher open so FlushFinalBlock can still be called on it.
				using (var crypto = Crypto.Encrypt(
					buffer,
					Key,
					objectSpec.Hash))
				using (var deflate = new DeflateStream(crypto, CompressionMode.Compress, true))
				{
					// compress the data through a deflate output stream
					stream.CopyTo(deflate);
					// Deflate must flush its last block before the cipher pads and writes its
					// final block. Swapping these two lines truncates the output.
					deflate.Close();
					crypto.FlushFinalBlock();
					buffer.Seek(0, SeekOrigin.Begin);

					// if the object is small enough to be uploaded as a single block then do so
					if (buffer.Length < 5 * 1024 * 1024)
					{
						Console.WriteLine("Uploading {0}...", objectSpec.Name);

						var putRequest = new PutObjectRequest
						{
							BucketName = Bucket,
							InputStream = buffer,
							Key = name,
							AutoCloseStream = false,
							Timeout = Timeout.InfiniteTimeSpan, // no timeout - on slow/large connections the put could take longer than the default 2 minute timeout
							ReadWriteTimeout = TimeSpan.FromMilliseconds(1200000), // 20 minute read/write timeout (also should be slow to PUT lots of data)
						};

						client.PutObject(putRequest);
					}
					// if we need to upload in chunks, then do that
					else
					{
						// initiate a multi-part upload
						var initiateRequest = new InitiateMultipartUploadRequest
						{
							BucketName = Bucket,
							Key = name,
						};
						var initiateResponse = client.InitiateMultipartUpload(initiateRequest);

						// A failed part or completion aborts the upload, so no stored parts are left behind.
						try
						{
							var uploadTags = new List<PartETag>();

							// create a reusable 5Mb buffer and a secondary memory stream that we re-use so we don't do thousands of memory allocations
							var buff = new byte[5 * 1024 * 1024];
							// This stream wraps the fixed 5 MiB array and cannot grow. SetLength trims
							// each part to the bytes actually read.
							using (var uploadStream = new MemoryStream(buff))
							{
								// upload each part
								for (long i = 0; i < buffer.Length; i += 5 * 1024 * 1024)
								{
									// write this chunk into our secondary memory stream
									Console.WriteLine("Uploading {0} ({1}/{2})...", objectSpec.Name, i / (5 * 1024 * 1024) + 1, buffer.Length / (5 * 1024 * 1024) + 1);
									// Every read returns a full 5 MiB except the last. For example, 12
									// MiB uploads as parts 1, 2 and 3 of 5, 5 and 2 MiB.
									var n = buffer.Read(buff, 0, buff.Length);
									uploadStream.Seek(0, SeekOrigin.Begin);
									uploadStream.SetLength(n);

									// upload the chunk
									var uploadRequest = new UploadPartRequest
									{
										BucketName = Bucket,
										InputStream = uploadStream,
										Key = name,
										PartNumber = (int)(i / (5 * 1024 * 1024)) + 1,
										PartSize = uploadStream.Length,
										UploadId = initiateResponse.UploadId,
										Timeout = Timeout.InfiniteTimeSpan, // no timeout - on slow/large connections the put could take longer than the default 2 minute timeout
										ReadWriteTimeout = TimeSpan.FromMilliseconds(1200000), // 20 minute read/write timeout (also should be slow to PUT lots of data)
									};
									var uploadResponse = client.UploadPart(uploadRequest);

									// The collected part numbers and ETags are needed to complete the
									// upload.
									uploadTags.Add(new PartETag(uploadResponse.PartNumber, uploadResponse.ETag));
								}
							}

							// complete the upload
							var completeRequest = new CompleteMultipartUploadRequest
							{
								BucketName = Bucket,
								Key = name,
								PartETags = uploadTags,
								UploadId = initiateResponse.UploadId,
							};
							client.CompleteMultipartUpload(completeRequest);
						}
						catch
						{
							client.AbortMultipartUpload(new AbortMultipartUploadRequest { BucketName = Bucket, Key = name, UploadId = initiateResponse.UploadId });
							throw;
						}
					}

					// This counts bytes sent after compression and encryption, not the file's
					// original size.
					lock (stats)
						stats.TotalSizeUploaded += buffer.Length;
				}
			}

			// add this object to the list of objects we know have been uploaded
			lock (uploadedObjects)
				uploadedObjects.Add(objectSpec.Hash);
		}
	}
}
