using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Backup
{
	/// <summary>
	/// Runs the tasks queued to it on at most maxDegreeOfParallelism threads of its own at once.
	/// Two kinds of waiting would otherwise leave every thread blocked on work that none is free
	/// to start:
	///  - A task that waits for tasks still queued here (as BackupDir does in Task.WaitAll on its
	///    children) runs them itself on its own thread, so a tree deeper than the number of slots
	///    does not deadlock.
	///  - Code running in a task here that calls ContinueWith without naming a scheduler queues the
	///    continuation here too (it is TaskScheduler.Current), and may block until it has run.
	///    Mono's Socket does this inside the synchronous S3 calls, and the continuation is queued
	///    when the I/O completes, from a thread-pool thread. So tasks queued from thread-pool
	///    threads run before the others, and one that waits while every worker is blocked gets a
	///    thread lent to it alone. Tasks queued from any other thread never exceed the limit.
	/// </summary>
	public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
	{
		/// <summary>
		/// The scheduler whose task the current thread is running, or null.
		/// </summary>
		[ThreadStatic]
		static LimitedConcurrencyLevelTaskScheduler currentScheduler;

		readonly int maxDegreeOfParallelism;
		/// <summary>
		/// The lock for everything below.
		/// </summary>
		readonly object sync = new object();
		/// <summary>
		/// Tasks queued from thread-pool threads, and not yet started.
		/// </summary>
		readonly LinkedList<Task> poolTasks = new LinkedList<Task>();
		/// <summary>
		/// Tasks queued from other threads, and not yet started.
		/// </summary>
		readonly LinkedList<Task> tasks = new LinkedList<Task>();
		/// <summary>
		/// The running workers, never more than maxDegreeOfParallelism.
		/// </summary>
		readonly List<Thread> workers = new List<Thread>();
		/// <summary>
		/// Whether a thread is watching for pool tasks that wait while every worker is blocked.
		/// </summary>
		bool watching;

		public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
		{
			if (maxDegreeOfParallelism < 1)
				throw new ArgumentOutOfRangeException("maxDegreeOfParallelism");
			this.maxDegreeOfParallelism = maxDegreeOfParallelism;
		}

		public override int MaximumConcurrencyLevel
		{
			get { return maxDegreeOfParallelism; }
		}

		protected override void QueueTask(Task task)
		{
			lock (sync)
			{
				var fromPool = Thread.CurrentThread.IsThreadPoolThread;
				(fromPool ? poolTasks : tasks).AddLast(task);

				// Workers are threads of their own rather than thread-pool threads: their tasks
				// block on synchronous uploads and waits, which would hold back the pool that the
				// I/O completes on.
				if (workers.Count < maxDegreeOfParallelism)
				{
					var worker = new Thread(Work) { IsBackground = true, Name = "LimitedConcurrencyLevelTaskScheduler worker" };
					workers.Add(worker);
					worker.Start();
				}
				else if (fromPool && !watching)
				{
					watching = true;
					new Thread(Watch) { IsBackground = true, Name = "LimitedConcurrencyLevelTaskScheduler watch" }.Start();
				}
			}
		}

		/// <summary>
		/// Takes the next task to start, pool tasks first, or returns null if none is queued.
		/// Called under lock(sync).
		/// </summary>
		Task Dequeue()
		{
			var queue = poolTasks.Count > 0 ? poolTasks : tasks;
			if (queue.Count == 0)
				return null;

			var task = queue.First.Value;
			queue.RemoveFirst();
			return task;
		}

		void Work()
		{
			currentScheduler = this;
			try
			{
				while (true)
				{
					Task task;
					lock (sync)
					{
						// The worker leaves under the same lock that QueueTask counts the workers
						// under, so a task queued meanwhile either is taken by this loop or starts a
						// new worker.
						task = Dequeue();
						if (task == null)
						{
							workers.Remove(Thread.CurrentThread);
							return;
						}
					}

					TryExecuteTask(task);
				}
			}
			finally
			{
				currentScheduler = null;
			}
		}

		void Watch()
		{
			while (true)
			{
				Thread.Sleep(10);

				Task task;
				lock (sync)
				{
					if (poolTasks.Count == 0)
					{
						watching = false;
						return;
					}

					// A worker that is not blocked will take the task when its own is done.
					if (workers.Any(worker => (worker.ThreadState & ThreadState.WaitSleepJoin) == 0))
						continue;

					task = poolTasks.First.Value;
					poolTasks.RemoveFirst();
				}

				// Every worker is blocked, perhaps on this very task: it runs on a thread lent to it
				// alone, which counts as this scheduler's while it does.
				new Thread(() =>
				{
					currentScheduler = this;
					TryExecuteTask(task);
				}) { IsBackground = true, Name = "LimitedConcurrencyLevelTaskScheduler lent" }.Start();
			}
		}

		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			// Only a thread already running a task of this scheduler runs a task inline: it holds
			// a slot, so the limit still holds. Any other thread leaves the task to a worker.
			if (currentScheduler != this)
				return false;

			// A queued task is run here only if no worker has taken it yet.
			if (taskWasPreviouslyQueued && !TryDequeue(task))
				return false;

			return TryExecuteTask(task);
		}

		protected override bool TryDequeue(Task task)
		{
			lock (sync)
				return poolTasks.Remove(task) || tasks.Remove(task);
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			lock (sync)
				return poolTasks.Concat(tasks).ToArray();
		}
	}
}
