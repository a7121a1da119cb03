/*
 * Encrypts request-reply transactions and carries them over one TCP socket. start() swaps public
 * keys, derives the AES key and starts a background thread that decrypts each incoming frame and
 * routes it by its flag byte. Transactions the other end opened go to the armed accept handler, or
 * wait in a queue until one is armed; replies go to the inbox of the matching transaction opened
 * here. lock_ guards the id counter, the transaction table, the queue, the handler and the lost
 * flag, and send_lock_ keeps frames from different threads apart. When the stream fails, waiting
 * transactions are failed and the accept side gets a null transaction.
 */
namespace Selnenia.Device.Connection
{
    using Selnenia.Device.Common;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Threading;

    /// <summary>
    /// Carries transactions over one TcpPort. start() agrees an AES-GCM key with the other end by
    /// ECDH P-256 and SHA-256; each frame after that is encrypted with it. A frame is the UInt32
    /// length of the rest, a 12-byte nonce, a 16-byte tag and the ciphertext of: UInt32
    /// transaction id, a byte that is 1 when the sender opened the transaction, UInt32 message
    /// type and the body.
    /// </summary>
    public class SecureTransport : IDisposable
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int HeaderSize = 9;

        private TcpPort port_;
        private AesGcm encryptor_;
        private AesGcm decryptor_;
        private Thread thread_;
        private Object lock_ = new Object();
        private Object send_lock_ = new Object();
        /// <summary>
        /// Counts up from 0 at each end and wraps past UInt32.MaxValue. Both ends may use the same
        /// ids, because the opener flag tells them apart.
        /// </summary>
        private UInt32 next_id_;
        private bool lost_;
        // Transactions opened here, waiting for their answers.
        private Dictionary<UInt32, SecureTransaction> transactions_ = new Dictionary<UInt32, SecureTransaction>();
        // Transactions the other end opened while no accept was armed.
        private Queue<Tuple<SecureTransaction, MessageParser>> arrived_ = new Queue<Tuple<SecureTransaction, MessageParser>>();
        /// <summary>
        /// One-shot: it is cleared once it has taken a transaction, so the handler has to call
        /// begin_accept_transaction again to get the next one.
        /// </summary>
        private Action<SecureTransport, SecureTransaction, MessageParser> accept_;

        public SecureTransport(TcpPort port)
        {
            port_ = port;
        }
        public TcpPort port { get { return port_; } }

        /// <summary>
        /// Agrees the key with the other end, which must start too, then starts receiving.
        /// </summary>
        public void start()
        {
            Logger.write(LogLevel.Debug, "{0} : key agreement", port_.RemoteEndPoint);
            using (ECDiffieHellman ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            using (ECDiffieHellman peer = ECDiffieHellman.Create())
            {
                // Each end writes its key before it reads the other's, so two ends that start at
                // the same time do not wait on each other. The key is sent as a UInt32 length
                // followed by the SubjectPublicKeyInfo bytes.
                byte[] public_key = ecdh.ExportSubjectPublicKeyInfo();
                BinaryWriter writer = new BinaryWriter(port_.stream);
                writer.Write((UInt32)public_key.Length);
                writer.Write(public_key);
                writer.Flush();

                // The import replaces peer's own generated key with the other end's key.
                peer.ImportSubjectPublicKeyInfo(read_exact(read_length()), out _);
                byte[] key = ecdh.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
                // The key is the 32-byte SHA-256 of the shared secret, so this is AES-256. There
                // are two instances because encryption runs under send_lock_ on any sending
                // thread, while decryption runs only on the receive thread.
                encryptor_ = new AesGcm(key, TagSize);
                decryptor_ = new AesGcm(key, TagSize);
            }
            // Started only after both ciphers exist, because receive_loop decrypts from the first
            // frame on.
            thread_ = new Thread(receive_loop);
            thread_.IsBackground = true;
            thread_.Start();
        }
        /// <summary>
        /// Opens a transaction from this end.
        /// </summary>
        public SecureTransaction begin_transaction()
        {
            lock (lock_)
            {
                if (lost_) throw new DeviceException(DeviceException.Disconnected);
                // Put in the table before the caller sends, so that a reply coming back at once
                // finds it.
                SecureTransaction transaction = new SecureTransaction(this, next_id_++, true);
                transactions_[transaction.id] = transaction;
                return transaction;
            }
        }
        /// <summary>
        /// Arms one accept: the next transaction the other end opens is handed to handler on a
        /// thread-pool thread. After the connection is lost, the handler gets a null transaction
        /// and an empty message.
        /// </summary>
        public void begin_accept_transaction(Action<SecureTransport, SecureTransaction, MessageParser> handler)
        {
            lock (lock_)
            {
                // A transaction that arrived while no handler was armed is handed over at once,
                // oldest first, and the handler stays unarmed.
                if (arrived_.Count > 0)
                    dispatch(handler, arrived_.Dequeue());
                else
                    accept_ = handler;
            }
        }
        private void dispatch(Action<SecureTransport, SecureTransaction, MessageParser> handler,
                              Tuple<SecureTransaction, MessageParser> arrival)
        {
            // Runs the handler off the lock and off the receive thread, so the handler may send,
            // wait for replies or arm again. An exception it throws is only logged.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    handler(this, arrival.Item1, arrival.Item2);
                }
                catch (Exception e)
                {
                    Logger.write(LogLevel.Debug, "{0} : transaction handler failed: {1}", port_.RemoteEndPoint, e.Message);
                }
            });
        }
        private void arrive(SecureTransaction transaction, MessageParser message)
        {
            var arrival = Tuple.Create(transaction, message);
            lock (lock_)
            {
                // The lost-connection arrival comes through here too, so it also waits in the
                // queue until an accept is armed.
                if (accept_ == null)
                {
                    arrived_.Enqueue(arrival);
                    return;
                }
                dispatch(accept_, arrival);
                accept_ = null;
            }
        }

        internal void send(SecureTransaction transaction, MessageBuilder message)
        {
            byte[] body = message.to_bytes();
            byte[] plain = new byte[HeaderSize + body.Length];
            BitConverter.TryWriteBytes(new Span<byte>(plain, 0, 4), transaction.id);
            plain[4] = (byte)(transaction.opened_here ? 1 : 0);
            BitConverter.TryWriteBytes(new Span<byte>(plain, 5, 4), message.type);
            body.CopyTo(plain, HeaderSize);

            // For example, a 5-byte body gives 14 bytes of plaintext, a 46-byte frame and a length
            // field of 42.
            byte[] frame = new byte[4 + NonceSize + TagSize + plain.Length];
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), (UInt32)(frame.Length - 4));
            // Each frame gets a fresh random nonce, because AES-GCM must not use a nonce twice
            // under one key.
            RandomNumberGenerator.Fill(new Span<byte>(frame, 4, NonceSize));
            // The lock covers both encryption and the write, so concurrent senders put whole
            // frames on the stream one after another.
            lock (send_lock_)
            {
                encryptor_.Encrypt(new Span<byte>(frame, 4, NonceSize), plain,
                                   new Span<byte>(frame, 4 + NonceSize + TagSize, plain.Length),
                                   new Span<byte>(frame, 4 + NonceSize, TagSize));
                try
                {
                    port_.stream.Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    throw new DeviceException(DeviceException.Disconnected);
                }
            }
        }
        internal void end(SecureTransaction transaction)
        {
            // Accepted transactions never went into the table, so only those opened here are
            // removed. receive_loop drops a reply that comes after the removal.
            if (!transaction.opened_here) return;
            lock (lock_)
            {
                transactions_.Remove(transaction.id);
            }
        }

        private UInt32 read_length()
        {
            return BitConverter.ToUInt32(read_exact(4), 0);
        }
        private byte[] read_exact(UInt32 length)
        {
            byte[] data = new byte[length];
            // ReadExactly blocks until every byte has arrived. If the stream ends first, it throws
            // EndOfStreamException, an IOException, which ends receive_loop.
            port_.stream.ReadExactly(data, 0, data.Length);
            return data;
        }
        private void receive_loop()
        {
            try
            {
                while (true)
                {
                    byte[] frame = read_exact(read_length());
                    byte[] plain = new byte[frame.Length - NonceSize - TagSize];
                    // Decrypt checks the tag. A frame that was altered, or sent under another key,
                    // throws CryptographicException, and the loop treats that as a lost
                    // connection.
                    decryptor_.Decrypt(new Span<byte>(frame, 0, NonceSize),
                                       new Span<byte>(frame, NonceSize + TagSize, plain.Length),
                                       new Span<byte>(frame, NonceSize, TagSize), plain);

                    UInt32 id = BitConverter.ToUInt32(plain, 0);
                    bool opened_there = plain[4] != 0;
                    MessageParser message = new MessageParser(BitConverter.ToUInt32(plain, 5), plain[HeaderSize..]);
                    Logger.write(LogLevel.Verbose, "{0} : received 0x{1:X} on {2}", port_.RemoteEndPoint, message.type, id);
                    // The sender opened this transaction, so a new, unregistered SecureTransaction
                    // is made for its id, and the handler answers on that id.
                    if (opened_there)
                    {
                        arrive(new SecureTransaction(this, id, false), message);
                        continue;
                    }
                    SecureTransaction transaction;
                    lock (lock_)
                    {
                        transactions_.TryGetValue(id, out transaction);
                    }
                    if (transaction != null)
                        transaction.deliver(message);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException ||
                                      e is SocketException || e is CryptographicException)
            {
                Logger.write(LogLevel.Debug, "{0} : connection lost: {1}", port_.RemoteEndPoint, e.Message);
            }
            // lost_ is set under the lock that begin_transaction checks. So no transaction can
            // open after the waiting ones are failed, and none waits for a reply that cannot come.
            lock (lock_)
            {
                lost_ = true;
                foreach (SecureTransaction transaction in transactions_.Values)
                    transaction.lose();
            }
            // Tells the accept side that the connection is gone, with a null transaction and an
            // empty type-0 message.
            arrive(null, new MessageParser(0, new byte[0]));
        }

        /// <summary>
        /// Closes the socket and ends the receiving thread.
        /// </summary>
        public void Dispose()
        {
            port_.Dispose();
            // Closing the socket makes the blocked read throw, which ends the loop. The join is
            // skipped when called on the receive thread, which cannot wait for itself.
            if (thread_ != null && thread_ != Thread.CurrentThread)
                thread_.Join();
        }
    }
}
