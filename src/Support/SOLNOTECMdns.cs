/*
 * Sends one multicast DNS PTR query for a service type and collects every answer and additional
 * record heard during a fixed wait. It then joins the PTR, SRV, A and TXT records by domain name
 * into one Service per instance. Browse blocks its caller for the whole wait and replaces the
 * MulticastService on each call; Dispose releases the last one. Exceptions go to onException, and
 * whatever services were built by then are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Makaretu.Dns;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Browses for DNS-SD services over multicast DNS: who answers a PTR query for a service
    /// type, at which IPv4 address, with which TXT record.
    /// </summary>
    public class SOLNOTECMdns : IDisposable
    {
        /// <summary>One service instance that answered.</summary>
        public class Service
        {
            /// <summary>The instance name: the first label of the instance's domain name.</summary>
            public string Name { get; set; }
            /// <summary>The IPv4 address of its host, as text.</summary>
            public string Address { get; set; }
            /// <summary>
            /// The SRV record's port, or 0 when no SRV record named the instance.
            /// </summary>
            public int Port { get; set; }
            /// <summary>
            /// Keys compare ignoring case. A repeated key keeps its first value, and an entry
            /// without '=' maps to an empty string: "a=1", "A=2", "b" gives {a: 1, b: ""}.
            /// </summary>
            public Dictionary<string, string> Txt { get; set; }

            public override string ToString( ) => $"{Name} @ {Address}:{Port} [{string.Join( ", ", Txt.Select( pair => pair.Key + "=" + pair.Value ) )}]";
        }

        public Action<string>             onConsole;
        public Action<string, Exception>  onException;

        private MulticastService multicast;

        /// <summary>
        /// Asks for <paramref name="service"/> (e.g. "_esphomelib._tcp") in the local domain and
        /// returns the instances that answered within <paramref name="seconds"/>.
        /// </summary>
        public List<Service> Browse(string service, int seconds)
        {
            onConsole?.Invoke( $"SOLNOTECMdns::Browse / service=[{service}] / seconds=[{seconds}]" );

            // Shared with the AnswerReceived handler, which may run while this method sleeps, so
            // both sides lock it.
            var records = new List<ResourceRecord>( );
            var found = new List<Service>( );

            try
            {
                multicast?.Dispose( );
                // Only IPv4 is used, which matches reading just A records for the address below.
                multicast = new MulticastService( ) { UseIpv6 = false };

                multicast.AnswerReceived += (sender, e) =>
                {
                    lock (records)
                    {
                        // Additional records are kept because responders commonly send the SRV,
                        // TXT and A records there rather than as answers.
                        records.AddRange( e.Message.Answers.Concat( e.Message.AdditionalRecords ) );
                    }
                };

                multicast.Start( );
                multicast.SendQuery( service + ".local", DnsClass.IN, DnsType.PTR );

                // Answers arriving after Stop are lost. A negative count throws here, and the
                // catch reports it and returns an empty list.
                Thread.Sleep( TimeSpan.FromSeconds( seconds ) );

                multicast.Stop( );

                List<ResourceRecord> heard;
                lock (records)
                {
                    // The joins below work on this snapshot, outside the lock.
                    heard = records.ToList( );
                }

                var type = new DomainName( service + ".local" );

                // Distinct keeps one entry for an instance announced by several PTR records or
                // responses. An instance still yields a Service when its SRV, A or TXT record
                // never arrived.
                foreach (var instance in heard.OfType<PTRRecord>( ).Where( ptr => ptr.Name == type ).Select( ptr => ptr.DomainName ).Distinct( ))
                {
                    var srv = heard.OfType<SRVRecord>( ).FirstOrDefault( r => r.Name == instance );
                    // The address is found through the SRV target host, so a missing SRV or A
                    // record leaves Address empty.
                    var a   = srv == null ? null : heard.OfType<ARecord>( ).FirstOrDefault( r => r.Name == srv.Target );
                    // The strings of every TXT record of the instance are merged in order.
                    var txt = heard.OfType<TXTRecord>( ).Where( r => r.Name == instance ).SelectMany( r => r.Strings );

                    // The name is the first label: "garage._esphomelib._tcp.local" gives "garage".
                    found.Add( new Service
                    {
                        Name    = instance.Labels[ 0 ],
                        Address = a?.Address.ToString( ) ?? string.Empty,
                        Port    = srv?.Port ?? 0,
                        Txt     = txt.Select( pair => pair.Split( new[]{ '=' }, 2 ) )
                                     .GroupBy( pair => pair[ 0 ], StringComparer.OrdinalIgnoreCase )
                                     .ToDictionary( g => g.Key, g => g.First( ).Length > 1 ? g.First( )[ 1 ] : string.Empty, StringComparer.OrdinalIgnoreCase ),
                    } );
                }
            }
            catch (Exception e)
            {
                onException?.Invoke( "SOLNOTECMdns::Browse", e );
            }

            return found;
        }

        public void Dispose( )
        {
            // The exchange makes repeated Dispose calls dispose the service only once.
            Interlocked.Exchange( ref multicast, null )?.Dispose( );
        }
    }
}
