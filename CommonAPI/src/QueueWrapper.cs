/*
 * A bounded queue between a downloading producer and an uploading consumer. A null chunk is the
 * producer's end sentinel; a cancelled token ends the wait with null as well.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace CommonAPI
{
    public class Chunk
    {
        public string Id { get; set; }
        public byte[] Content { get; set; }
        public bool isLast { get; set; }
    }

    public class QueueWrapper
    {
        private readonly BlockingCollection<Chunk> m_queue;
        private readonly CancellationToken m_token;

        public QueueWrapper(int capacity, CancellationToken token)
        {
            m_queue = new BlockingCollection<Chunk>(new ConcurrentQueue<Chunk>(), capacity);
            m_token = token;
        }

        /// <summary>
        /// Blocks while the queue is full; throws once the token is cancelled.
        /// </summary>
        public void Enqueue(Chunk chunk)
        {
            m_queue.Add(chunk, m_token);
        }

        /// <summary>
        /// Blocks until a chunk arrives; returns null for the sentinel or a cancelled token.
        /// </summary>
        public Chunk Dequeue()
        {
            try
            {
                return m_queue.Take(m_token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
    }
}
