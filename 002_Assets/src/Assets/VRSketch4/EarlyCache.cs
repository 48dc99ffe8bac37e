using UnityEngine;
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace VRSketch4
{
	/// <summary>
	/// A 'cache' command is a 20-byte checksum followed by JSON. Its payload comes from the local
	/// cache directory, or from a later 'fcache' message sent back by the server. Commands reach
	/// in_queue in their arrival order.
	/// </summary>
	public class EarlyCache
	{
		const int CHECKSUM_LENGTH = 20;
		readonly DataSender data_sender;
		readonly Queue<MoreWaiting> more_waiting_in_queue = new Queue<MoreWaiting>();
		struct MoreWaiting { public QCommand cmd; public string wait_hash; }
		MoreWaiting waiting_for_cache_data;
		int skip_count;
		string cache_dir;
		DateTime utc_start_time;

		public EarlyCache(DataSender data_sender)
		{
			cache_dir = Path.Combine(Application.persistentDataPath, "lcache");
			if (!Directory.Exists(cache_dir))
				Directory.CreateDirectory(cache_dir);
			this.data_sender = data_sender;
			data_sender(new KCacheReqGet());
			utc_start_time = DateTime.UtcNow;
		}

		bool DontNeedThisDataAtAll(QCommand command)
		{
			return command.cmd == "custom_scene_data" && !CustomSceneData.IsCorrectPlatform(command.name);
		}

		void ReplyToIncomingCacheMessage(ref QCommand command, out string wait_hash)
		{
			/* "cache cmd: hash-string + normal json command_of_type_Command.cmd" */
			if (command._rawdata.Length < CHECKSUM_LENGTH)
				throw new Exception("'cache' command too short");
			var hash = Checksum2Hash(command._rawdata);
			var rest_of_json = Encoding.UTF8.GetString(command._rawdata, CHECKSUM_LENGTH,
				command._rawdata.Length - CHECKSUM_LENGTH);

			/* commit to this new command, but we don't have _rawdata to go on it: it's either in cache, or to-wait-for. */
			command = new QCommand();
			GenericThreadConnection.FromJsonOverwrite(rest_of_json, command);

			if (DontNeedThisDataAtAll(command) || TryLoadFromCache(hash, out command._rawdata))
			{
				wait_hash = null;   /* have the data already, either in cache or to-be-skipped */
				skip_count += 1;
				// Skips are reported in batches of 16.
				if (skip_count >= 16)  /* we don't really need 'fcache' confirmations: it's enough */
				{          /* that, from time to time this is received by the server */
					data_sender(new KCacheReqSkip { skip = skip_count });
					skip_count = 0;
				}
			}
			else
			{
				wait_hash = hash;  /* wait for the next "fcache" command */
				// A get request also reports the skips pending so far, so the counter restarts at
				// zero.
				data_sender(skip_count <= 0 ? (object)new KCacheReqGet() :
					(object)new KCacheReqSkipGet { skip = skip_count, get = 1 });
				skip_count = 0;
			}
		}

		public void Th_Enqueue(QCommand command, BoundedSizeQueue<QCommand> in_queue)
		{
			if (waiting_for_cache_data.cmd == null)
			{
				switch (command.cmd)
				{
				case "cache":
					/* only 'cache' proactively asks for more data */
					string wait_hash;
					ReplyToIncomingCacheMessage(ref command, out wait_hash);
					if (wait_hash == null)
					{
						in_queue.LockEnqueue(command);
						break;
					}
					else
					{
						waiting_for_cache_data.wait_hash = wait_hash;
						waiting_for_cache_data.cmd = command;
					}
					break;

				case "fcache":
					throw new Exception("not expecting a 'fcache' message at this point");

				default:
					in_queue.LockEnqueue(command);
					break;
				}
			}
			else
			{
				// While one payload is pending, every later command is held in
				// more_waiting_in_queue so that the order is kept.
				switch (command.cmd)
				{
				case "fcache":
					/* the data for this message is supposed to be received out of order */
					var cmd1 = waiting_for_cache_data.cmd;
					waiting_for_cache_data.cmd = null;
					cmd1._rawdata = command._rawdata;
					in_queue.LockEnqueue(cmd1);

					WriteCache(waiting_for_cache_data.wait_hash, command._rawdata);
					// Held commands are released in order up to the next one that waits for data.
					// That one becomes the pending entry.
					while (more_waiting_in_queue.Count > 0)
					{
						var mw = more_waiting_in_queue.Dequeue();
						if (mw.wait_hash != null)
						{
							waiting_for_cache_data = mw;
							break;
						}
						else
						{
							in_queue.LockEnqueue(mw.cmd);
						}
					}
					break;

				case "cache":
					string wait_hash;
					ReplyToIncomingCacheMessage(ref command, out wait_hash);
					more_waiting_in_queue.Enqueue(new MoreWaiting
					{
						cmd = command,
						wait_hash = wait_hash,
					});
					break;

				default:
					more_waiting_in_queue.Enqueue(new MoreWaiting { cmd = command });
					break;
				}
			}
		}

		public void Done()
		{
			// No 'fcache' may still be pending here. Leftover skips are flushed before cleanup.
			if (waiting_for_cache_data.cmd != null)
				throw new Exception("'cache': unexpected waiting_for_cache_data");
			if (skip_count > 0)
			{
				data_sender(new KCacheReqSkip { skip = skip_count });
				skip_count = 0;
			}

			/* clean up the cache directory */
			BkgndThread.Start(Th_CleanupCache);
		}



		string Checksum2Hash(byte[] rawdata)
		{
			/* Converts the first 20 bytes (=> name is "checksum") of rawdata into a hex-digest-string.
			 * cheaper version of Python's hashlib.sha1(rawdata).hexdigest()
			 */
			var s = new StringBuilder(40);
			for (int i = 0; i < CHECKSUM_LENGTH; i += 1)
				s.AppendFormat("{0:x2}", rawdata[i]);
			return s.ToString();
		}

		string GetCacheFilename(string hash)
		{
			/* not optimized: The cache directory is flat, no difference because there
			   are not a lot of files */
			return Path.Combine(cache_dir, hash);
		}

		bool TryLoadFromCache(string hash, out byte[] data)
		{
			/* full data as in rawdata, with the 20 bytes sha1 checksum at the start */
			var filename = GetCacheFilename(hash);
			if (File.Exists(filename))
			{
				try
				{
					data = File.ReadAllBytes(filename);
					return true;
				}
				catch
				{
				}
			}
			data = null;   /* you failed! */
			return false;
		}

		void WriteCache(string hash, byte[] data)
		{
			var filename = GetCacheFilename(hash);
			try
			{
				if (File.Exists(filename))
					File.Delete(filename);
				// The data is written to a "~" file and then moved, so a partial file never
				// appears under the hash name. The old file is deleted first because File.Move
				// fails when the target exists.
				File.WriteAllBytes(filename + "~", data);
				File.Move(filename + "~", filename);
			}
			catch   /* ignore all errors here */
			{
			}
		}

		void Th_CleanupCache()
		{
			// Cleanup starts above 128 MB and deletes the least recently accessed files until the
			// total is below 120 MB. The gap avoids trimming again on every run.
			const long threshold_cache = 128000000;
			const long threshold_to_delete = 120000000;

			var data = new List<FileInfo>();
			long total_size = 0;
			try
			{
				foreach (var n in Directory.GetFiles(cache_dir))
				{
					try
					{
						var fi = new FileInfo(n);
						data.Add(fi);
						total_size += fi.Length;
					}
					catch
					{
					}
				}
			}
			catch
			{
			}

			
			if (total_size > threshold_cache)
			{
				data.Sort((fi1, fi2) => fi1.LastAccessTimeUtc.CompareTo(fi2.LastAccessTimeUtc));

				for (int i = 0; i < data.Count; i++)
				{
					var fi = data[i];
					// The list is sorted by access time, so every file after this one was also
					// used in this run.
					if (fi.LastAccessTimeUtc > utc_start_time)
						break;    /* Never delete files used in the current run */
					total_size -= fi.Length;
					try
					{
						File.Delete(fi.FullName);
					}
					catch
					{
					}
					if (total_size < threshold_to_delete)
						break;
				}
			}
		}

		public delegate void DataSender(object obj);

		[Serializable]
		public class KCacheReqSkip
		{
			public string cmd = "fcache";
			public int skip;
		}
		[Serializable]
		public class KCacheReqGet
		{
			public string cmd = "fcache";
			public int get;
		}
		[Serializable]
		public class KCacheReqSkipGet
		{
			public string cmd = "fcache";
			public int skip, get;
		}
	}
}
