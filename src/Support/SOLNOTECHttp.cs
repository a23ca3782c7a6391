using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// One HTTP client linked to a base address: short posts, and one Server-Sent Events stream
    /// read in the background. After each call, <see cref="Answered"/>, <see cref="Status"/> and
    /// <see cref="NoAnswerReason"/> tell how it went.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        #region members

        public Action<string>             onConsole;
        public Action<string, Exception>  onException;

        private readonly bool useProxy;
        private readonly bool keepAlive;

        private HttpClient client;
        private Uri        baseUri;
        private string     linkTag;
        private int        timeoutSeconds;

        /// <summary>Cancels the stream being read; replaced by each stream opened.</summary>
        private CancellationTokenSource streamCancel;

        private volatile bool streaming;
        private volatile bool disposed;

        #endregion

        #region construction

        /// <param name="useProxy">Whether the system's proxy settings apply.</param>
        /// <param name="keepAlive">Whether the connection is kept open between calls.</param>
        public SOLNOTECHttp(bool useProxy, bool keepAlive)
        {
            this.useProxy  = useProxy;
            this.keepAlive = keepAlive;
        }

        #endregion

        #region properties

        /// <summary>The last call got a 2xx answer.</summary>
        public bool Succeeded { get; private set; }

        /// <summary>The last call got an HTTP answer of any status.</summary>
        public bool Answered { get; private set; }

        /// <summary>The status of the last answer, 0 without one.</summary>
        public int Status { get; private set; }

        /// <summary>Why the last call got no answer: refused, timed out, ...</summary>
        public string NoAnswerReason { get; private set; } = string.Empty;

        /// <summary>The events stream is being read.</summary>
        public bool isStreaming => streaming;

        #endregion

        #region public

        /// <summary>Links the client to <paramref name="baseUrl"/>; paths are taken relative to it.</summary>
        public void Link(string baseUrl, int timeout, string tag)
        {
            baseUri        = new Uri( baseUrl );
            timeoutSeconds = timeout;
            linkTag        = tag;

            client?.Dispose( );
            client = new HttpClient( new SocketsHttpHandler
            {
                UseProxy       = useProxy,
                ConnectTimeout = TimeSpan.FromSeconds( timeout ),
            } )
            { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Opens a Server-Sent Events stream at <paramref name="path"/>: true once a 2xx answer's
        /// headers arrive. Each event then goes to <paramref name="onEvent"/> (event, data, id),
        /// and <paramref name="onEnded"/> is called once when the stream ends by itself: closed,
        /// failed, or silent for <paramref name="idleSeconds"/>.
        /// </summary>
        public bool openStream(string path, Action<string, string, string> onEvent, Action<string> onEnded, int idleSeconds, IDictionary<string, string> headers)
        {
            var request = build( HttpMethod.Get, path, headers );
            request.Headers.Accept.ParseAdd( "text/event-stream" );

            var cancel = new CancellationTokenSource( );
            var response = send( request, HttpCompletionOption.ResponseHeadersRead, cancel.Token );

            if (response == null || !Succeeded || disposed)
            {
                response?.Dispose( );
                cancel.Dispose( );
                return false;
            }

            Interlocked.Exchange( ref streamCancel, cancel )?.Cancel( );
            streaming = true;

            Task.Run( ( ) => read( response, cancel, onEvent, onEnded, idleSeconds ) );

            return true;
        }

        /// <summary>Posts <paramref name="body"/> to <paramref name="path"/>; returns the answer's body, or null.</summary>
        public string postString(string path, string body, IDictionary<string, string> headers, string tag)
        {
            using var request = build( HttpMethod.Post, path, headers );
            request.Content = new StringContent( body ?? string.Empty, Encoding.UTF8, "text/plain" );

            using var cancel = new CancellationTokenSource( );
            using var response = send( request, HttpCompletionOption.ResponseContentRead, cancel.Token );

            onConsole?.Invoke( $"{tag} POST {request.RequestUri} -> " + ( Answered ? Status.ToString( ) : NoAnswerReason ) );

            return response?.Content.ReadAsStringAsync( ).GetAwaiter( ).GetResult( );
        }

        public void Dispose( )
        {
            disposed = true;
            streaming = false;
            Interlocked.Exchange( ref streamCancel, null )?.Cancel( );
            client?.Dispose( );
        }

        #endregion

        #region private

        private HttpRequestMessage build(HttpMethod method, string path, IDictionary<string, string> headers)
        {
            var request = new HttpRequestMessage( method, new Uri( baseUri, path ) );
            request.Headers.ConnectionClose = !keepAlive;

            foreach (var header in headers ?? new Dictionary<string, string>( ))
            {
                request.Headers.TryAddWithoutValidation( header.Key, header.Value );
            }

            return request;
        }

        /// <summary>Sends within the link's timeout and records the outcome; null without an answer.</summary>
        private HttpResponseMessage send(HttpRequestMessage request, HttpCompletionOption completion, CancellationToken token)
        {
            Succeeded = Answered = false;
            Status = 0;
            NoAnswerReason = string.Empty;

            using var wait = CancellationTokenSource.CreateLinkedTokenSource( token );
            wait.CancelAfter( TimeSpan.FromSeconds( timeoutSeconds ) );

            try
            {
                var response = client.SendAsync( request, completion, wait.Token ).GetAwaiter( ).GetResult( );

                Answered  = true;
                Status    = (int)response.StatusCode;
                Succeeded = response.IsSuccessStatusCode;

                return response;
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is IOException)
            {
                NoAnswerReason = e is OperationCanceledException ? "timed out"
                               : e.InnerException is SocketException socket ? socket.SocketErrorCode.ToString( )
                               : e.Message;
            }
            catch (Exception e)
            {
                NoAnswerReason = e.Message;
                onException?.Invoke( $"{linkTag} {request.Method} {request.RequestUri}", e );
            }

            return null;
        }

        /// <summary>Reads the stream line by line, dispatching an event at each blank line.</summary>
        private void read(HttpResponseMessage response, CancellationTokenSource cancel, Action<string, string, string> onEvent, Action<string> onEnded, int idleSeconds)
        {
            string why = "closed by the server";
            string kind = null, id = null;
            var data = new StringBuilder( );
            bool hasData = false;

            try
            {
                using var stream = response.Content.ReadAsStream( );
                using var reader = new StreamReader( stream, Encoding.UTF8 );

                while (true)
                {
                    cancel.CancelAfter( TimeSpan.FromSeconds( idleSeconds ) );

                    var line = reader.ReadLineAsync( cancel.Token ).AsTask( ).GetAwaiter( ).GetResult( );
                    if (line == null)
                    {
                        break;
                    }

                    if (line.Length == 0)
                    {
                        if (hasData)
                        {
                            dispatch( onEvent, kind ?? "message", data.ToString( ), id );
                        }
                        kind = null;
                        data.Clear( );
                        hasData = false;
                        continue;
                    }

                    if (line[0] == ':')
                    {
                        continue;
                    }

                    int colon = line.IndexOf( ':' );
                    string field = colon < 0 ? line : line.Substring( 0, colon );
                    string value = colon < 0 ? string.Empty : line.Substring( colon + 1 );
                    if (value.StartsWith( " " ))
                    {
                        value = value.Substring( 1 );
                    }

                    switch (field)
                    {
                        case "event": kind = value; break;
                        case "id": id = value; break;
                        case "data":
                            if (hasData)
                            {
                                data.Append( '\n' );
                            }
                            data.Append( value );
                            hasData = true;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                why = cancel.IsCancellationRequested ? $"no data for {idleSeconds}s" : e.Message;
            }
            finally
            {
                response.Dispose( );
            }

            // Ended by Dispose or by a newer stream: nothing is reported.
            if (disposed || streamCancel != cancel)
            {
                return;
            }

            streaming = false;
            onEnded?.Invoke( why );
        }

        private void dispatch(Action<string, string, string> onEvent, string kind, string data, string id)
        {
            try
            {
                onEvent?.Invoke( kind, data, id );
            }
            catch (Exception e)
            {
                onException?.Invoke( $"{linkTag} event {kind}", e );
            }
        }

        #endregion
    }
}
