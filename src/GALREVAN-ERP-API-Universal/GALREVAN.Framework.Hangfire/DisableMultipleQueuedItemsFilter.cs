/*
 * Acts as both a Hangfire client filter and a server filter. Before a job is created, it stores a
 * fingerprint hash for the job's type, method and arguments, or cancels the creation when that
 * hash already exists. After the job is performed, it deletes the hash so the same call can be
 * enqueued again. A cancelled creation makes Enqueue return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.Storage;

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>
    /// Cancels the creation of a job while a job for the same method and arguments is still queued or running
    /// </summary>
    public class DisableMultipleQueuedItemsFilter : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

        public void OnCreating(CreatingContext context)
        {
            var key = GetFingerprintKey(context.Job);
            // The distributed lock makes the check and the write one step, so two clients
            // enqueueing the same call at once cannot both pass. Waiting longer than LockTimeout
            // throws.
            using (context.Connection.AcquireDistributedLock(key + ":lock", LockTimeout))
            {
                var fingerprint = context.Connection.GetAllEntriesFromHash(key);
                // Any existing entry cancels the creation, however old it is; the timestamp only
                // marks the key as taken.
                if (fingerprint != null && fingerprint.ContainsKey("CreatedAt"))
                {
                    context.Canceled = true;
                    return;
                }

                context.Connection.SetRangeInHash(key, new Dictionary<string, string>
                {
                    { "CreatedAt", DateTime.UtcNow.ToString("o") }
                });
            }
        }

        public void OnCreated(CreatedContext context)
        {
        }

        public void OnPerforming(PerformingContext context)
        {
        }

        public void OnPerformed(PerformedContext context)
        {
            // Runs after the job method returns or throws, so a failed job also frees its
            // fingerprint.
            using var transaction = context.Connection.CreateWriteTransaction();
            transaction.RemoveHash(GetFingerprintKey(context.BackgroundJob.Job));
            transaction.Commit();
        }

        private static string GetFingerprintKey(Job job)
        {
            // The arguments are joined with ";" after ToString, and a null argument becomes an
            // empty string.
            return $"fingerprint:{job.Type.FullName}.{job.Method.Name}({string.Join(";", job.Args.Select(x => x?.ToString()))})";
        }
    }
}
