/*
 * Runs a framed request/response protocol over one TCP connection for a Unity client. KRequest
 * carries a route, a 16-bit id, an optional parameter serialized through KPersist, and the decoded
 * reply text. KClient.Send appends requests to a shared list. A write thread frames and sends them
 * in order, while a read thread connects, reads replies and queues each one, matched either to the
 * oldest sent request or to a route handler registered with AddRoute. Update drains that queue on
 * the main thread, running request actions and the start, error and finish events.
 */
using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Carries one outgoing call or one incoming route message; RawResponse is written by the read
/// thread and read by main-thread code, hence its lock.
/// </summary>
public class KRequest {
    /// <summary>
    /// Parameters whose JSON text is longer than this many characters are sent with the compress
    /// flag set: 481 characters compress, 480 do not.
    /// </summary>
    private const int MIN_COMPRESS_LENGTH = 480;
    private static readonly byte[] EMPTY_PARAM = new byte[0];
    /// <summary>
    /// Native entry point called with a 16-byte buffer and two integers; IV uses it to fill that
    /// buffer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native", EntryPoint = "giv")]
    private static extern void giv(byte[] i, int n, int k);

    private object mParam;
    private string mResponse;
    private object mResLock = new object();
    /// <summary>
    /// Next id to hand out, shared by every client because it is static; it restarts at 1 rather
    /// than 0, so the parameter constructor never issues 0 and an incoming id of 0 marks a message
    /// that answers no request.
    /// </summary>
    private static ushort smID = 1;

    public KClient.Action action;

    /// <summary>
    /// Builds a request bound to a route handler for a server-pushed message; ID stays 0 and there
    /// is no parameter, so SerializePacket would return the empty payload.
    /// </summary>
    public KRequest(int route, KClient.Action a)
    {
        // Routes travel as two bytes in the frame, so values above 65535 are rejected.
        if (route > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException("route is too large");
        }

        Route = (ushort)route;
        action = a;
    }

    public KRequest(int route, object param, KClient.Action a)
    {
        if (route > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException("route is too large");
        }

        ID = smID;
        // After 65535 the counter goes back to 1.
        smID = smID == ushort.MaxValue ? (ushort)1 : (ushort)(smID + 1);
        Route = (ushort)route;
        mParam = param;
        action = a;
    }

    public ushort ID { get; private set; }

    public ushort Route { get; private set; }

    /// <summary>
    /// Stays null until the read thread stores the decoded reply; Wait and Unserialize treat null
    /// as not finished.
    /// </summary>
    public string RawResponse
    {
        get
        {
            lock (mResLock)
            {
                return mResponse;
            }
        }
        set
        {
            lock (mResLock)
            {
                mResponse = value;
            }
        }
    }

    /// <summary>
    /// Returns a new 16-byte buffer filled by the native giv call with the given n and k.
    /// </summary>
    private byte[] IV(int n, int k)
    {
        byte[] i = new byte[16];
        giv(i, n, k);
        return i;
    }

    /// <summary>
    /// Turns the parameter into JSON and then into the wire payload through KPersist, passing a
    /// callback that yields an IV built from n; the write thread passes ID + Route as n. compressed
    /// tells the caller which value to put in the frame's compress flag.
    /// </summary>
    public byte[] SerializePacket(int n, out bool compressed)
    {
        if (mParam == null)
        {
            compressed = false;
            return EMPTY_PARAM;
        }

        string json = KPersist.ToJson(mParam);
        // Compression is decided on the character count of the JSON, not on its byte length.
        compressed = json.Length > MIN_COMPRESS_LENGTH;
        return KPersist.Serialize(json, compressed, null, () =>
        {
            return IV(n, 1509088093);
        });
    }

    /// <summary>
    /// Decodes a reply body whose first byte is the compress flag and whose remaining bytes are the
    /// payload; for example, a 101-byte body gives flag r[0] and 100 payload bytes. The read thread
    /// passes recvId + route from the reply header as n.
    /// </summary>
    public void UnserializePacket(int n, byte[] r)
    {
        RawResponse = KPersist.Unserialize(r, 1, r.Length - 1, r[0] != 0, null, () =>
        {
            return IV(n, 1509088093);
        });
    }

    /// <summary>
    /// Parses the stored JSON into a KResponse of T; calling it before a reply has arrived throws.
    /// </summary>
    public KResponse<T> Unserialize<T>()
    {
        if (RawResponse == null)
        {
            throw new InvalidOperationException("request doesn't finish");
        }
        return KPersist.ToObject<KResponse<T>>(RawResponse);
    }

    public KResponse<LitJson.JsonData> Unserialize()
    {
        return Unserialize<LitJson.JsonData>();
    }
}

/// <summary>
/// One instance per host and port, attached to its own GameObject that survives scene loads; it
/// owns the socket, the two background threads and the queues they share.
/// </summary>
public class KClient : MonoBehaviour {
    /// <summary>
    /// Callback type shared by route handlers, request actions and client events; the argument is
    /// the KRequest or the KClient that raised it.
    /// </summary>
    public delegate void Action(object o);
    public event Action OnClientStart;
    public event Action OnClientError;
    public event Action OnClientFinish;
	
    /// <summary>
    /// Markers queued alongside replies so that Update raises events in order with them: START when
    /// foreground traffic begins, ERROR after a connection error while foreground, FINISH once the
    /// last pending request is answered.
    /// </summary>
    private enum State {
        START,
        ERROR,
        FINISH
    };

    const string CLIENT_OBJECT_NAME = "__client__";
    private static GameObject _toolClientObject;

    /// <summary>
    /// Replaces the shared Default client, destroying the old GameObject first; its OnDestroy stops
    /// its threads.
    /// </summary>
    public static void Init(string host, int port, double timeout = 10)
    {
        if (Default != null)
        {
            Destroy(Default.gameObject);
        }

        Default = Create(host, port, timeout);
    }

    /// <summary>
    /// Creates the client object only; no thread or socket starts until the first AddRoute or Send.
    /// timeout is in seconds and is used for connecting, sending and the reply deadline.
    /// </summary>
    public static KClient Create(string host, int port, double timeout = 10)
    {
        GameObject obj = new GameObject(host + "_" + port);
        DontDestroyOnLoad(obj);
        KClient client = obj.AddComponent<KClient>();
        client.mHost = host;
        client.mPort = port;
        client.mTimeout = timeout;
        return client;
    }

    public static KClient Default
    {
        get;
        set;
    }

    public static void DestroyDefault()
    {
        if (Default != null)
        {
            Destroy(Default.gameObject);
        }
    }

	/// <summary>
	/// Registers a handler for messages with this route that answer no request; several handlers on
	/// one id are combined into one multicast delegate. The threads start on first use, so a
	/// connection is opened to receive such messages.
	/// </summary>
	public void AddRoute(int eventId, Action a) {
        if (mReadThread == null) {
            StartThread();
        }

		lock (((ICollection)mActions).SyncRoot) {
			if (mActions.ContainsKey(eventId)) {
				mActions[eventId] += a;
			} else {
				mActions.Add (eventId, a);
			}
        }
	}
	
	/// <summary>
	/// When the last handler is removed, the key stays with a null delegate; the read thread then
	/// still builds a KRequest for that route with a null action, which Update skips.
	/// </summary>
	public void RemoveRoute(int eventId, Action a) {
		lock (((ICollection)mActions).SyncRoot) {
            if (mActions.ContainsKey(eventId)) {
                mActions[eventId] -= a;
            }
        }
	}
	
	/// <summary>
	/// Removes every handler for the id at once, including the key.
	/// </summary>
	public void DeleteRoute(int eventId) {
		lock (((ICollection)mActions).SyncRoot) {
			mActions.Remove (eventId);
		}
	}

    /// <summary>
    /// Queues a request for the write thread and wakes it. In foreground, a START marker is queued
    /// only when no foreground batch is already open, so OnClientStart fires once per batch and
    /// OnClientFinish once when the list empties.
    /// </summary>
    public void Send(KRequest r, bool foreground = true) {
        if (mReadThread == null) {
            StartThread();
        }

        lock (((ICollection)mRequests).SyncRoot) {
            mRequests.Add(r);
            Monitor.Pulse(((ICollection)mRequests).SyncRoot);
        }

        if (foreground) {
			if (!mForeground) {
				lock (mResponses.SyncRoot) {
		            mResponses.Enqueue(State.START);
		        }
			}
			mForeground = true;
        }

        // Wakes the write thread if it waits for a stream, and the read thread if it waits to
        // reconnect.
        lock (mSockLock) {
            Monitor.PulseAll(mSockLock);
        }
    }

    /// <summary>
    /// Sends in foreground and returns a coroutine that ends once the read thread has stored the
    /// reply; the request's action still runs separately from Update.
    /// </summary>
    public Coroutine WaitForResponse(KRequest r) {
        Send(r, true);
        return StartCoroutine(Wait(r));
    }

    public bool IsConnected() {
        bool result = false;
        lock (mSockLock) {
            result = mStream != null;
        }
        return result;
    }

    /// <summary>
    /// Asks the read thread to reconnect when there is no stream: mRequestHead goes back to 0 so
    /// every unanswered request is written again, and the pulse on mSockLock ends the read thread's
    /// wait. START is queued again while a foreground batch is still open.
    /// </summary>
    public void ReConnect() {
        if (IsConnected()) {
            return;
        }
        
        if (mForeground) {
            lock (mResponses.SyncRoot) {
                mResponses.Enqueue(State.START);
            }
        }
        
        lock (((ICollection)mRequests).SyncRoot) {
            mRequestHead = 0;
            Monitor.Pulse(((ICollection)mRequests).SyncRoot);
        }

        lock (mSockLock) {
            Monitor.PulseAll(mSockLock);
        }
    }

    /// <summary>
    /// Drops all pending requests, queued replies and route handlers, and closes the connection.
    /// The threads keep running; the read thread's blocked read fails and it then waits until
    /// something pulses mSockLock.
    /// </summary>
    public void Stop() {
        lock (mThreadLock) {
            mForeground = false;
            mHasConnectError = false;
            mTimeoutTime = null;
        }

        lock (((ICollection)mRequests).SyncRoot) {
            mRequests.Clear();
            mRequestHead = 0;
        }

        lock (mResponses.SyncRoot) {
            mResponses.Clear();
        }

        lock (((ICollection)mActions).SyncRoot)
        {
            mActions.Clear();
        }

        Close();
    }

    /// <summary>
    /// mQuit is set under mSockLock, the connection is closed so a blocking read fails, and both
    /// monitors are pulsed so waiting threads see mQuit; then both threads are joined, blocking the
    /// main thread until they end.
    /// </summary>
    void OnDestroy() {
        KDebug.Log(gameObject.name + " client start destroy");
        lock (mSockLock) {
            mQuit = true;
        }
        Close();

        lock (mSockLock) {
            Monitor.PulseAll(mSockLock);
        }

        lock (((ICollection)mRequests).SyncRoot) {
            Monitor.PulseAll(((ICollection)mRequests).SyncRoot);
        }

        if (mReadThread != null && mReadThread.ThreadState != System.Threading.ThreadState.Stopped) {
            mReadThread.Join();
        }

        if (mWriteThread != null && mWriteThread.ThreadState != System.Threading.ThreadState.Stopped) {
            mWriteThread.Join();
        }
        KDebug.Log(gameObject.name + " client destroyed");
    }

    /// <summary>
    /// Runs each frame on the main thread and drains every queued item, so all callbacks run there.
    /// Start and error events fire only while a foreground batch is open; FINISH closes the batch
    /// before OnClientFinish runs.
    /// </summary>
    private void Update() {
        object response = null;
        // Each item is taken under the lock but handled after releasing it, so callbacks can call
        // Send without holding mResponses.
        while (true) {
            response = null;
            lock (mResponses.SyncRoot) {
                if (mResponses.Count > 0) {
                    response = mResponses.Dequeue();
                }
            }

            if (response == null) {
                break;
            }

            if (response is State) {
                State state = (State)response;
                if (state == State.ERROR) {
                    if (mForeground && OnClientError != null) {
                        OnClientError(this);
                    }
                } else if (state == State.START) {
                    if (mForeground && OnClientStart != null) {
                        OnClientStart(this);
                    }
                } else if (state == State.FINISH && mForeground) {
                    mForeground = false;
                    if (OnClientFinish != null) {
                        OnClientFinish(this);
                    }
                }
            }
            
            if (response is KRequest) {
                KRequest req = (KRequest)response;
                if (req.action != null) {
                    req.action(req);
                }
            }
        }
    }

    /// <summary>
    /// Yields once per frame until RawResponse is set.
    /// </summary>
    private IEnumerator Wait(KRequest r) {
        while (r.RawResponse == null) {
            yield return null;
        }
    }

    /// <summary>
    /// Creates and starts the read and write threads together; the read thread is the one that
    /// opens the connection.
    /// </summary>
    private void StartThread() {
        mReadThread = new Thread(ReadThread);
        mWriteThread = new Thread(WriteThread);

        mReadThread.Start();
        mWriteThread.Start();
    }

    /// <summary>
    /// Detaches both streams under mSockLock and closes them after releasing it; closing the
    /// network stream also closes the socket it owns. mStream being null is what both threads read
    /// as not connected.
    /// </summary>
    private void Close() {
        BufferedStream bufStream = null;
        NetworkStream ns = null;
        lock (mSockLock) {
            if (mBufStream != null) {
                bufStream = mBufStream;
                mBufStream = null;
            }
            if (mStream != null) {
                ns = mStream;
                mStream = null;
            }
        }
        if (bufStream != null) {
            bufStream.Close();
        }
        if (ns != null) {
            ns.Close();
        }
    }

    /// <summary>
    /// Logs the socket error code when the exception wraps a SocketException, and the exception
    /// itself otherwise.
    /// </summary>
    private void exceptionWarning(Exception e) {
        SocketException se = e.InnerException as SocketException;
        if (se != null) {
            KDebug.Log(se.ErrorCode + ", " + se);
        } else {
            KDebug.Log(e);
        }
    }
    
    /// <summary>
    /// Sends the requests from index mRequestHead onward, one frame each. action holds the step
    /// chosen inside a lock: 1 ends the thread, 2 restarts the loop after a wait, 0 goes on.
    /// </summary>
    private void WriteThread() {
        while (true) {
            int action = 0;

            lock (mSockLock) {
                if (mQuit) {
                    action = 1;
                } else if (mStream == null) {
                    // Sleeps until Connect, Send, ReConnect or OnDestroy pulses mSockLock, then
                    // checks again.
                    Monitor.Wait(mSockLock);
                    action = 2;
                }
            }

            if (action == 1) {
                break;
            }

            if (action == 2) {
                continue;
            }

            KRequest req = null;

            lock (((ICollection)mRequests).SyncRoot) {
                // Every request in the list is already written, so the thread waits until Send or
                // ReConnect pulses the list.
                if (mRequests.Count == mRequestHead) {
                    if (mQuit) {
                        action = 1;
                    } else {
                        Monitor.Wait(((ICollection)mRequests).SyncRoot);
                        action = 2;
                    }
                } else {
                    // The request stays in the list after being written; the read thread removes
                    // it when its reply arrives.
                    req = mRequests[mRequestHead];
                }
            }

            if (action == 1) {
                break;
            }

            if (action == 2) {
                continue;
            }

            try {
                bool compressed = false;
                // n for the IV callback is the request's id plus its route; for example, id 7 and
                // route 1002 give 1009.
                byte[] p = req.SerializePacket(req.ID + req.Route, out compressed);
                // The frame length counts id (2), route (2), compress flag (1) and payload, so a
                // 100-byte payload gives 105, written little-endian into three bytes as 105, 0, 0;
                // 0x00ffffff is the largest value three bytes hold.
                int n = p.Length + 5;
                if (n > 0x00ffffff) {
                    throw new ArgumentOutOfRangeException("message is too long");
                }

                byte[] l = new byte[3]{(byte)(n & 0xff), (byte)((n >> 8) & 0xff), (byte)((n >> 16))};
                byte[] i = new byte[2]{(byte)(req.ID & 0xff), (byte)(req.ID >> 8)};
                byte[] r = new byte[2]{(byte)(req.Route & 0xff), (byte)(req.Route >> 8)};

                // The whole frame is the type byte and three length bytes followed by the counted
                // length.
                mBufStream.WriteByte(4); // package head
                mBufStream.Write(l, 0, 3); // package length
                mBufStream.Write(i, 0, 2); // request id
                mBufStream.Write(r, 0, 2); // route
                mBufStream.WriteByte(compressed ? (byte)1 : (byte)0); // compress flag
                mBufStream.Write(p, 0, p.Length); // content
                mBufStream.Flush();
                // The head advances and the reply deadline is set only after a successful flush,
                // so a failed write leaves the head on this request.
                lock (((ICollection)mRequests).SyncRoot) {
                    mRequestHead += 1;

                    lock (mThreadLock) {
                        // Each write restarts the deadline that ReadBytes checks when a socket
                        // read times out.
                        mTimeoutTime = DateTime.Now.AddSeconds(mTimeout);
                    }
                }
            } catch (Exception e) {
                // If the stream was already detached by Close or the read thread, the loop just
                // waits again. Otherwise the failure is recorded as a connection error and the
                // connection is closed, which makes the read thread's blocking read fail.
                lock (mSockLock) {
                    if (mQuit) {
                        action = 1;
                    } else if (mStream == null) {
                        action = 2;
                    }
                }

                if (action == 1) {
                    break;
                }

                if (action == 2) {
                    continue;
                }

                lock (mThreadLock) {
                    mHasConnectError = true;
                }

                exceptionWarning(e);

                Close();
            }
        }
    }

    /// <summary>
    /// Resolves the host and opens a TCP socket of the first resolved address's family, or IPv4
    /// when there is none. It connects within mTimeout seconds and wraps the socket in a buffered
    /// stream. Any failure is thrown to ReadThread; the finally block closes whatever was created
    /// when the buffered stream was never reached.
    /// </summary>
    private void Connect() {
        Socket s = null;
        BufferedStream bufStream = null;
        NetworkStream ns = null;

        try {
            lock (mThreadLock) {
                mHasConnectError = false;
                mTimeoutTime = null;
            }

            IPHostEntry hostInfo = Dns.GetHostEntry(mHost);
            AddressFamily family = AddressFamily.InterNetwork;
            if (hostInfo.AddressList != null && hostInfo.AddressList.Length > 0)
            {
                KDebug.Log("IP :" + hostInfo.AddressList[0].ToString() + " AddressFamily :" + hostInfo.AddressList[0].AddressFamily.ToString());
                family = hostInfo.AddressList[0].AddressFamily;
            }
            s = new Socket(family, SocketType.Stream, ProtocolType.Tcp);
            // Socket timeouts are in milliseconds, so a 10-second timeout becomes 10000.
            s.SendTimeout = (int)(mTimeout * 1000);
            s.ReceiveTimeout = (int)(mTimeout * 100);

            // Waiting on the handle of an asynchronous connect bounds the connect time to
            // mTimeout.
            IAsyncResult conn = s.BeginConnect(mHost, mPort, null, null);
            bool success = conn.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(mTimeout));
            if (!success) {
                throw new TimeoutException("connect server timeout");
            }
            
            s.EndConnect(conn);
            ns = new NetworkStream(s, true);
            bufStream = new BufferedStream(ns);
        } finally {
            if (bufStream == null) {
                if (ns != null) {
                    ns.Close();
                } else if (s != null) {
                    s.Close();
                }
            }
        }

		// Publishing the streams with mRequestHead at 0 makes the write thread resend every
		// request still in the list, since none was answered on the old connection; the pulse
		// wakes the write thread.
		lock (mSockLock) {
            mStream = ns;
            mBufStream = bufStream;
            mRequestHead = 0;
            Monitor.Pulse(mSockLock);
        }
	}

    /// <summary>
    /// Owns the connection: it connects when there is no stream, then reads replies until an
    /// exception. After an error, it queues ERROR for an open foreground batch and waits on
    /// mSockLock. The wait lasts up to 10 seconds while route handlers or unsent requests exist,
    /// and otherwise until pulsed.
    /// </summary>
    private void ReadThread() {
        bool running = true;
        while (running) {
            bool waiting = false;
            lock (mSockLock) {
                if (mQuit) {
                    running = false;
                } else if (mStream == null) {
                    waiting = true;
                }
            }

            if (!running) {
                break;
            }

            try {
                if (waiting) {
                    Connect();
                }
                // ReadLoop only returns by throwing, so every pass through this try ends in the
                // catch.
                ReadLoop();
            } catch (Exception e) {
                bool waitingReconnect = false;
                lock (mSockLock) {
                    if (mQuit) {
                        running = false;
                    } else {
                        // A null stream here means the connection was already closed elsewhere or
                        // never opened.
                        waitingReconnect = mStream == null;
                    }
                }

                if (!running) {
                    break;
                }

                // Closing the still-open stream lets the write thread see it as gone too.
                if (!waitingReconnect) {
                    Close();
                }

                // A broken live connection is always logged and recorded; failed reconnect
                // attempts are logged only when no error is recorded yet, so repeats stay quiet.
                if (!waitingReconnect || !mHasConnectError) {
                    lock (mThreadLock) {
                        mHasConnectError = true;
                    }

                    exceptionWarning(e);
                }

                // A reconnect is wanted while route handlers exist or requests remain unsent past
                // mRequestHead.
                bool needReconn = false;
                lock (((ICollection)mActions).SyncRoot) {
                    if (mActions.Count > 0) {
                        needReconn = true;
                    }
                }

                lock (((ICollection)mRequests).SyncRoot) {
                    if (mRequests.Count > mRequestHead) {
                        needReconn = true;
                    }
                }

                bool reconnected = false;
                lock (mThreadLock) {
                    if (!mHasConnectError && needReconn) {
                        reconnected = true;
                    }
                }

                if (reconnected) {
                    continue;
                }

                // With a foreground batch open, a recorded connection error becomes an ERROR
                // event, and the thread then waits without a timeout, so a retry needs ReConnect
                // or Send.
                if (mForeground) {
                    needReconn = false;
                    if (mHasConnectError) {
                        lock (mResponses.SyncRoot) {
                            mResponses.Enqueue(State.ERROR);
                        }
                    }
                }

                lock (mSockLock) {
                    if (mQuit) {
                        running = false;
                    } else if (needReconn) {
                        // Waits up to 10000 ms before trying again, or less if pulsed.
                        Monitor.Wait(mSockLock, 10000);
                    } else {
                        Monitor.Wait(mSockLock);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads exactly count bytes into data from offset, looping over partial reads; a zero-byte
    /// read means the peer closed and throws.
    /// </summary>
    private void ReadBytes(byte[] data, int offset, int count) {
        int n = 0;
        while (count > 0) {
            try {
                n = mStream.Read(data, offset, count);
                if (n == 0) {
                    throw new Exception("socket closed");
                }

                offset += n;
                count -= n;
            } catch (IOException ioe) {
                SocketException se = ioe.InnerException as SocketException;
                if (se != null) {
                    // On a receive timeout, the read is retried while mTimeoutTime is unset or
                    // still in the future, so with mTimeout 10 a request written at time t keeps
                    // retries going until t + 10 s; a timeout past the deadline is rethrown and
                    // ends the connection.
                    if (se.SocketErrorCode == SocketError.WouldBlock ||
                        se.SocketErrorCode == SocketError.TimedOut) {
                        bool timedout = false;
                        lock (mThreadLock) {
                            if (!mTimeoutTime.HasValue || DateTime.Now < mTimeoutTime.Value){
                                timedout = true;
                            }
                        }
                        if (timedout) {
                            continue;
                        }
                    }
                }
                throw ioe;
            }
        }
    }

    /// <summary>
    /// Reads frames forever: an 8-byte header (type 4, three-byte length, id, route), then length
    /// minus 4 body bytes holding the compress flag and payload, so a length of 105 gives a
    /// 101-byte body.
    /// </summary>
    private void ReadLoop() {
        while (true) {
            byte[] headData = new byte[8];
            ReadBytes(headData, 0, 8);

            // Any other type byte throws, and ReadThread's catch drops the connection.
            if (headData[0] != 4) {
                // 不应该发生
                throw new Exception("package type wrong " + headData[0]);
            }

            int pkgLen = headData[1] + (headData[2] << 8) + (headData[3] << 16); // length from request id to data
            int recvId = headData[4] | (headData[5] << 8);
            int route = headData[6] | (headData[7] << 8);

            byte[] bodyData = new byte[pkgLen - 4];
            ReadBytes(bodyData, 0, bodyData.Length);

            KRequest req = null;
            bool all = false;

            // A nonzero id must answer the oldest request in the list, because requests are
            // written in order; a mismatch throws and drops the connection. An id of 0 or an empty
            // list treats the message as a route message instead.
            lock (((ICollection)mRequests).SyncRoot) {
                if (mRequests.Count > 0 && recvId > 0) {
                    if (mRequests[0].ID == recvId)
                    {
                        req = mRequests[0];
                        mRequests.RemoveAt(0);
                        // Removing the front shifts every later index down, so the head moves back
                        // by one to keep pointing at the same unsent request. When it reaches 0,
                        // nothing awaits a reply and the deadline is cleared.
                        mRequestHead -= 1;
                        lock (mThreadLock) {
                            if (mRequestHead == 0) {
                                mTimeoutTime = null;
                            }
                        }

                        // An empty list ends the foreground batch, so FINISH is queued after this
                        // reply.
                        if (mRequests.Count == 0)
                        {
                            all = true;
                        }
                    }
                    else
                    {
                        throw new Exception("request order error " + recvId + "," + mRequests[0].ID);
                    }
                }
            }

            // A message that matched no request goes to the handlers for its route, wrapped in a
            // new KRequest with ID 0; with no handler registered, the message is dropped.
            if (req == null && route > 0)
            {
                lock (((ICollection)mActions).SyncRoot)
                {
                    Action a;
                    if (mActions.TryGetValue(route, out a))
                        req = new KRequest(route, a);
                }
            }

            if (req != null)
            {
                // Decoding runs here on the read thread, so Update only sees finished requests.
                req.UnserializePacket(recvId + route, bodyData);
            }

            // The reply is queued before FINISH, so its action runs before OnClientFinish.
            lock (mResponses.SyncRoot) {
                if (req != null)
                    mResponses.Enqueue(req);

                if (all) {
                    mResponses.Enqueue(State.FINISH);
                }
            }
        }
    }

    /// <summary>
    /// Guards mHasConnectError and mTimeoutTime, and the reset of mForeground in Stop.
    /// </summary>
    private object mThreadLock = new object();
    /// <summary>
    /// Guards mStream, mBufStream and mQuit, and is the monitor both threads wait on for connection
    /// changes.
    /// </summary>
    private object mSockLock = new object();
    private Thread mWriteThread;
    private Thread mReadThread;
    /// <summary>
    /// True between START and FINISH of a foreground batch; set by Send, cleared by Update and
    /// Stop.
    /// </summary>
    private bool mForeground;
    public double mTimeout;
    /// <summary>
    /// Time by which a reply is due after the last write; null when no reply is awaited.
    /// </summary>
    private DateTime? mTimeoutTime;
    private bool mHasConnectError;
    private bool mQuit;

    private NetworkStream mStream;
    private BufferedStream mBufStream;
    public string mHost;
    public int mPort;

    /// <summary>
    /// Requests in send order; the read thread removes each when answered, and Stop clears them
    /// all.
    /// </summary>
    private List<KRequest> mRequests = new List<KRequest>();
    /// <summary>
    /// KRequest replies and State markers for Update, in arrival order.
    /// </summary>
    private Queue mResponses = new Queue();
    /// <summary>
    /// Route handlers for server messages that answer no request.
    /// </summary>
    private Dictionary<int, Action> mActions = new Dictionary<int, Action>();
    /// <summary>
    /// Index of the first request not yet written; entries before it are written and await replies
    /// in order.
    /// </summary>
    private int mRequestHead = 0;

	/// <summary>
	/// Lazily creates one shared GameObject, kept across scene loads, to host tool components such
	/// as KLogFile.
	/// </summary>
	public static GameObject ToolsClient() 
	{
		if (_toolClientObject == null) {
			_toolClientObject = new GameObject("__tools__client__");
			DontDestroyOnLoad(_toolClientObject);
		}
		return _toolClientObject;
	}

	/// <summary>
	/// Resets tool state on logout by calling each tool's CleanWithLogout in turn.
	/// </summary>
	public static void CleanToolsWithLogout()
	{
		KChatTools.CleanWithLogout();
		KDiscoveryTools.CleanWithLogout();
		KGuildDiscoveryTools.CleanWithLogout();
		KFriendTools.CleanWithLogout();
		KGachaTools.CleanWithLogout();
		KMailTools.CleanWithLogout();
		KPurchaseTools.CleanWithLogout();
		KPVPTools.CleanWithLogout();
	    KShopTools.CleanWithLogout();
		KUITools.CleanWithLogout();
		KAPITimeManager.CleanWithLogout();
		KPVP3Tools.CleanWithLogout();
	}

	/// <summary>
	/// Logs the account out and loads the scene named Title.
	/// </summary>
	public void RestartApp() {
		KAccount.Instance().Logout();
		Application.LoadLevel("Title");
	}
}
