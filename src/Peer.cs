/*
 * Client and server share this logic for application messages over sessions. Sending builds a
 * header frame holding the MessageType number as text and passes it, along with the payload, to
 * the session. A request also registers a completion source under a fresh id in requests, and
 * Receive completes it when a Reply or Error carrying that id arrives. Receive checks the header
 * and the frame count, then passes messages and requests to handlers from the container's
 * HandlerProvider and answers requests over the session that TryGetSession finds. A malformed
 * message is answered with a Failure, and a received Failure goes to the subclass's HandleFailure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Evnefen
{
    /// <summary>
    /// What clients and servers share: sending messages and requests over a session, and handing
    /// received frames to the registered services. Application frames are [header, payload...],
    /// the header being the MessageType number: Message [service, data], Request [service, id,
    /// data], Reply [id, data], Error [id, text], Failure [text].
    /// </summary>
    internal abstract class Peer
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Payload frames each MessageType needs at least, indexed by its number.
        /// </summary>
        private static readonly int[] payloadFrames = { 2, 3, 2, 2, 1 };

        protected readonly IEvnefenContainer container;
        protected ConnectionSettings Settings { get; }
        /// <summary>
        /// Completed when the connection is dropped, which fails the requests waiting on it.
        /// </summary>
        protected TaskCompletionSource<bool> disconnecting = new TaskCompletionSource<bool>();
        /// <summary>
        /// Pending requests keyed by id text. TryRequest removes its entry in finally, so a reply
        /// arriving later finds nothing and Complete ignores it.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<Request<byte[]>>> requests =
            new ConcurrentDictionary<string, TaskCompletionSource<Request<byte[]>>>();
        /// <summary>
        /// Interlocked.Increment keeps ids distinct within this peer even when requests start on
        /// several threads; the first id is "1".
        /// </summary>
        private long lastRequestId;

        protected Peer(IEvnefenContainer container, ConnectionSettings settings)
        {
            this.container = container;
            Settings = settings;
        }

        protected abstract void HandleFailure(string remotePeer, string message);
        protected abstract bool TryGetSession(string remotePeer, out ISession session);
        internal abstract void SessionEnding(string remotePeer, ISession session);

        protected Task<bool> TrySend<TMessage>(ISession session, string service, TMessage data)
            => session?.TrySend(Header(MessageType.Message), service.Bytes(), Serialize(data)) ?? Task.FromResult(false);

        protected async Task<Request<TReply>> TryRequest<TRequest, TReply>(ISession session, string service, TRequest data, TimeSpan timeout)
        {
            if (session == null)
                return Request<TReply>.CouldNotSend;

            // Read once before sending, so the wait watches the disconnecting task that was
            // current when the request began.
            var dropped = disconnecting.Task;
            var id = Interlocked.Increment(ref lastRequestId).ToString();
            // Registered before sending, so a reply that comes back at once still finds its entry.
            var reply = requests[id] = new TaskCompletionSource<Request<byte[]>>();

            try
            {
                if (!await session.TrySend(Header(MessageType.Request), service.Bytes(), id.Bytes(), Serialize(data)).ConfigureAwait(false))
                    return Request<TReply>.CouldNotSend;

                // A timeout or a dropped connection both end as Failed, and an answer that arrives
                // afterwards is discarded.
                if (await Task.WhenAny(reply.Task, Task.Delay(timeout), dropped).ConfigureAwait(false) != reply.Task)
                    return Request<TReply>.Failed;

                // Result does not block here, because WhenAny has just shown that this task
                // completed.
                var answer = reply.Task.Result;
                // For an Error answer the result is CouldNotReply along with the remote text; a
                // reply that cannot be deserialized is caught below and becomes Failed.
                return answer.Result == RequestResult.Succeeded ?
                    new Request<TReply>(RequestResult.Succeeded, (TReply)Deserialize(answer.Reply, typeof(TReply))) :
                    new Request<TReply>(answer.Result, default, answer.Error);
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Reply to request [{id}] for service [{service}] could not be read.");
                return Request<TReply>.Failed;
            }
            finally
            {
                requests.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Gets the application frames that a session received from remotePeer.
        /// </summary>
        protected async void Receive(string remotePeer, List<byte[]> frames)
        {
            // Pop removes the header, so the payload indexes below start at 0.
            var header = frames.Pop().String();
            // The header must parse as an integer that names a defined MessageType; otherwise the
            // sender receives a Failure.
            if (!int.TryParse(header, out var number) || !Enum.IsDefined(typeof(MessageType), number))
            {
                Fail(remotePeer, $"Unknown message type [{header}].");
                return;
            }

            var type = (MessageType)number;
            // Only a minimum is checked, so extra frames pass and reach the handlers in the list.
            if (frames.Count < payloadFrames[number])
            {
                Fail(remotePeer, $"{type} message has {frames.Count} frames, {payloadFrames[number]} expected.");
                return;
            }

            switch (type)
            {
                case MessageType.Message:
                    HandleMessage(frames);
                    break;
                case MessageType.Request:
                    await HandleRequest(remotePeer, frames).ConfigureAwait(false);
                    break;
                case MessageType.Reply:
                    // Reply payload is [id, data]; an id with no pending request is ignored in
                    // Complete.
                    Complete(frames[0], new Request<byte[]>(RequestResult.Succeeded, frames[1]));
                    break;
                case MessageType.Error:
                    Complete(frames[0], new Request<byte[]>(RequestResult.CouldNotReply, null, frames[1].String()));
                    break;
                case MessageType.Failure:
                    logger.Warn($"[{remotePeer}] could not read a message: {frames[0].String()}");
                    HandleFailure(remotePeer, frames[0].String());
                    break;
            }
        }

        private void HandleMessage(List<byte[]> frames)
        {
            var service = frames[0].String();
            if (!container.HandlerProvider.TryGetHandler(service, out MessageHandler handler))
            {
                logger.Warn($"No message handler for service [{service}], message dropped.");
                return;
            }

            try
            {
                // The handler gets the deserialized data and all payload frames, the first of
                // which is the service name.
                handler.Handle(Deserialize(frames[1], handler.DataType), frames);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Message handler for service [{service}] failed.");
            }
        }

        /// <summary>
        /// Answers the request with a Reply, or with an Error when there is no handler or it throws.
        /// </summary>
        private async Task HandleRequest(string remotePeer, List<byte[]> frames)
        {
            var service = frames[0].String();
            var id = frames[1];
            if (!container.HandlerProvider.TryGetHandler(service, out RequestHandler handler))
            {
                // The requester receives this text as the Error of its Request and the result
                // CouldNotReply.
                Answer(remotePeer, MessageType.Error, id, $"No request handler for service [{service}].".Bytes());
                return;
            }

            try
            {
                var reply = await handler.GetReply(Deserialize(frames[2], handler.DataType), frames).ConfigureAwait(false);
                Answer(remotePeer, MessageType.Reply, id, Serialize(reply));
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Request handler for service [{service}] failed.");
                // The exception's message travels back as the Error text.
                Answer(remotePeer, MessageType.Error, id, e.Message.Bytes());
            }
        }

        private void Complete(byte[] id, Request<byte[]> answer)
        {
            if (requests.TryGetValue(id.String(), out var reply))
                reply.TrySetResult(answer);
        }

        private void Fail(string remotePeer, string reason)
        {
            logger.Warn($"[{remotePeer}] {reason}");
            Answer(remotePeer, MessageType.Failure, reason.Bytes());
        }

        private void Answer(string remotePeer, MessageType type, params byte[][] payload)
        {
            // When the remote peer has no session any more, the answer is silently dropped.
            if (TryGetSession(remotePeer, out var session))
                session.TrySend(Header(type), payload);
        }

        /// <summary>
        /// Decimal text, which Receive parses back with int.TryParse.
        /// </summary>
        private static byte[] Header(MessageType type) => ((int)type).ToString().Bytes();

        /// <summary>
        /// Byte arrays pass through raw; Deserialize mirrors this by returning the frame itself
        /// when byte[] is the type asked for.
        /// </summary>
        private byte[] Serialize(object data) => data as byte[] ?? container.Serializer.Serialize(data);

        private object Deserialize(byte[] data, Type type) => type == typeof(byte[]) ? data : container.Serializer.Deserialize(data, type);
    }
}
