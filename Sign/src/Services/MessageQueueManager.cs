/*
 * Keeps a first-in-first-out queue of bus messages in a JSON file at the given path. Each public
 * method takes the instance's lock and rereads the whole file. After a change it writes the whole
 * list back, so the file is the only state and the queue outlives the process. RestoreMessage only
 * peeks at the head; DeleteMessage removes that same head.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Sign.Models;

namespace Sign.Services
{
    /// <summary>
    /// Messages kept in a JSON file, first in first out.
    /// </summary>
    public class MessageQueueManager
    {
        readonly string path;
        readonly object fileLock = new object();

        public MessageQueueManager(string path)
        {
            this.path = path;
        }

        List<SignServiceBusMessage> Load()
        {
            if (!File.Exists(path))
                return new List<SignServiceBusMessage>();
            // A missing file or a file holding JSON null both give an empty list; a malformed file
            // throws to the caller.
            return JsonConvert.DeserializeObject<List<SignServiceBusMessage>>(File.ReadAllText(path)) ?? new List<SignServiceBusMessage>();
        }

        void Save(List<SignServiceBusMessage> messages)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(messages));
        }

        public void AddToQueue(SignServiceBusMessage message)
        {
            lock (fileLock)
            {
                var messages = Load();
                messages.Add(message);
                Save(messages);
            }
        }

        /// <summary>
        /// The first message, or null when the queue is empty.
        /// </summary>
        public SignServiceBusMessage RestoreMessage()
        {
            lock (fileLock)
                return Load().FirstOrDefault();
        }

        public void DeleteMessage()
        {
            lock (fileLock)
            {
                var messages = Load();
                if (messages.Count > 0)
                {
                    messages.RemoveAt(0);
                    Save(messages);
                }
            }
        }

        public void Clear()
        {
            lock (fileLock)
                Save(new List<SignServiceBusMessage>());
        }

        /// <summary>
        /// Duplicates are matched on job id and signature id together; all other fields are
        /// ignored.
        /// </summary>
        public bool CheckIfMessageAlreadyInQueue(SignServiceBusMessage message)
        {
            lock (fileLock)
                return Load().Any(x => x.JobId == message.JobId && x.SignatureId == message.SignatureId);
        }
    }
}
