/*
 * Connects to ratgdo garage-door boards and keeps them connected. Link splits the given address
 * list, adds ratgdo hosts found over mDNS, and probes each host by building a RatgdoBoard
 * candidate. A candidate that identifies itself joins the shared board list through the AddBoard
 * callback. Discovered hosts that fail or stay silent go into a retry list, and a timer then runs
 * Search every cSearchSeconds to rediscover and probe again until nothing is left to retry and
 * every board is streaming. boardList and retryHosts each lock on themselves, linkLock serializes
 * Link, Search and timer restarts, and isDisposing stops all of them during shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;


#region ★  SETTING  ★  ---------------------------------- (SETTING)

namespace SOLNOTEC.Devices
{
    #region ★  SOLNOTEC RATGDO PLATFORM  ★  -------------------- (SETTING)
    public class SOLNOTECRatgdo : SOLNOTECBaseActions
    {
        #region ☰  CONFIGURATION  ☰  ------------------------ (CONFIGURATION)

        /// <summary>
        /// mDNS service type that discover browses for.
        /// </summary>
        public const string cService = "_esphomelib._tcp";

        /// <summary>
        /// Text matched without case as a substring of a service's project_name, its service name
        /// or its friendly_name to accept it as a ratgdo board.
        /// </summary>
        public const string cProject = "ratgdo";

        /// <summary>
        /// Seconds value passed to every SOLNOTECTimer that schedules Search.
        /// </summary>
        public const int cSearchSeconds = 120;

        #endregion
        #region ▣  SETTING  ▣  ------------------------------ (SETTING)

        /// <summary>
        /// Non-null while a Search is scheduled; Link, EventBoardUpdate and Search create a timer
        /// only when this is null, so at most one is pending.
        /// </summary>
        private SOLNOTECTimer         searchTimer;
        /// <summary>
        /// Volatile because Probe, AddBoard, EventBoardUpdate and Search read it outside linkLock
        /// while Dispose sets it from another thread.
        /// </summary>
        private volatile bool      isDisposing;

        /// <summary>
        /// Boards that identified themselves, unique by Key; only AddBoard adds to it, and readers
        /// get copies through Boards.
        /// </summary>
        private readonly  List<RatgdoBoard>  boardList = new List<RatgdoBoard>( );
        private readonly  object             linkLock  = new object( );

        /// <summary>
        /// Discovered hosts, never given ones, that were incompatible or did not answer; Search
        /// probes them again and keeps only those still unanswered.
        /// </summary>
        private readonly  List<string>       retryHosts = new List<string>( );
        /// <summary>
        /// Addresses from the last Link call, replaced as a whole on each call.
        /// </summary>
        private           List<string>       givenHosts = new List<string>( );

        #endregion
        #region ↻  CONSTRUCTION  ↻  ------------------------- (CONSTRUCTION)

        public SOLNOTECRatgdo( ) { }

        #endregion
        #region ▤  PROPERTIES  ▤  --------------------------- (PROPERTIES)

        /// <summary>
        /// Returns a copy made under the lock so callers can enumerate it while callbacks add
        /// boards on other threads.
        /// </summary>
        public List<RatgdoBoard> Boards
        {
            get
            {
                lock (boardList)
                {
                    return boardList.ToList( );
                }
            }
        }

        /// <summary>
        /// Flattens the devices of a fresh board snapshot, so each read builds a new list.
        /// </summary>
        public List<SOLNOTECBaseDevice> Devices
        {
            get { return Boards.SelectMany( within => within.Devices ).ToList( ); }
        }

        #endregion
        #region •  OVERRIDES  •  ---------------------------------- (OVERRIDES)

        public override string ToString( )
        {
            return $"[Boards Count = {Boards.Count}]";
        }

        #endregion
        #region ●  PUBLIC  ●  -------------------------------- (PUBLIC)

        /// <summary>
        /// isDisposing is set before UnLink so a running Probe, AddBoard or Search stops adding
        /// boards or scheduling timers while the list is torn down.
        /// </summary>
        public override void Dispose( )
        {
            onConsole?.Invoke( "dispose" );

            isDisposing = true;

            UnLink( );

            base.Dispose( );
        }



        /// <summary>
        /// Stops the retry timer first, then empties the board list under its lock and disposes the
        /// boards only after the lock is released, so no board code runs while boardList is held.
        /// Errors are reported through onException and not rethrown.
        /// </summary>
        public void UnLink( )
        {
            onConsole?.Invoke( $"{cMe}::UnLink / isLinked={isLinked}" );

            try
            {
                searchTimer?.Dispose( );
                searchTimer = null;

                List<RatgdoBoard> boards;

                lock (boardList)
                {
                    boards = boardList.ToList( );

                    boardList.Clear( );
                }

                foreach (var board in boards)
                {
                    board.Dispose( );
                }

                isLinked = false;
                isOnline = false;
            }
            catch (Exception e)
            {
                onException?.Invoke( $"{cMe}::{nameof( UnLink )}", e );
            }
        }



        /// <summary>
        /// The tag is written to the new console before it is stored; only current boards are
        /// updated, because boards built later get onConsole in Probe's constructor call.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            console?.Invoke( @"[[BOARD]] " );

            onConsole = console;

            foreach (var board in Boards)
            {
                board.setConsole( console );
            }
        }



        /// <summary>
        /// Returns true only when at least one board is linked after probing; exceptions are
        /// reported and give false.
        /// </summary>
        public bool Link(string addresses, int discoverySeconds = 3)
        {
            onConsole?.Invoke( $"{cMe}::{nameof( Link )} / addresses=[{addresses}] / discoverySeconds=[{discoverySeconds}]" );

            try
            {
                lock (linkLock)
                {
                    if (isDisposing)
                    {
                        return false;
                    }

                    // Commas, semicolons, spaces and tabs all separate entries, and duplicates are
                    // dropped without case, so "hostA, HOSTA;hostB" gives two hosts; null gives an
                    // empty list.
                    List<string> given = ( addresses ?? string.Empty ).Split( new[]{ ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries )
                                                                      .Select( x => x.Trim( ) )
                                                                      .Distinct( StringComparer.OrdinalIgnoreCase )
                                                                      .ToList( );

                    // Given hosts start with an empty name, and a discovered host is added only if
                    // it was not given, so a given address keeps its empty name. With
                    // discoverySeconds 0, discover returns nothing and only given hosts are
                    // probed.
                    var found = given.ToDictionary( ip => ip, _ => string.Empty, StringComparer.OrdinalIgnoreCase );

                    foreach (var discovered in discover( discoverySeconds ))
                    {
                        if (!found.ContainsKey( discovered.Key ))
                        {
                            found[ discovered.Key ] = discovered.Value;
                        }
                    }

                    onBegin?.Invoke( );

                    // Probe marks any host that failed, given or discovered, but only discovered
                    // hosts are reported and retried; a bad given address is not queued here.
                    var invalid = Probe( found, out var unanswered ).Where( key => !given.Contains( key, StringComparer.OrdinalIgnoreCase ) ).ToList( );

                    foreach (var ip in invalid)
                    {
                        onError?.Invoke( "IGNORED / INCOMPATIBLE / IP " + ip );
                    }

                    // Unanswered given hosts are also left out of the retry list, so later Search
                    // rounds work only on discovered hosts.
                    givenHosts = given;

                    lock (retryHosts)
                    {
                        retryHosts.Clear( );
                        retryHosts.AddRange( invalid );
                        retryHosts.AddRange( unanswered.Where( ip => !given.Contains( ip, StringComparer.OrdinalIgnoreCase ) ) );
                    }

                    var boards = Boards;

                    isLinked = boards.Count > 0;

                    isOnline = boards.Any( board => board.isOnline );

                    onEnd?.Invoke( );

                    // With no boards the result depends on the failure. An incompatible discovered
                    // host raises onInvalidIP, and hosts that only stayed silent just get a
                    // console note. Otherwise, for example a given host that answered but neither
                    // identified nor was a duplicate, onInvalidConnection fires. This path returns
                    // without scheduling Search.
                    if (boards.Count == 0)
                    {
                        if (invalid.Count > 0)
                        {
                            onInvalidIP?.Invoke( );
                        }
                        else if (unanswered.Count > 0)
                        {
                            onConsole?.Invoke( @"[[RATGDO]] *** NO VALID RATGDO RESPONSE ***" );
                        }
                        else
                        {
                            onError?.Invoke( $"{cMe}::{nameof( Link )} / NO VALID RATGDO RESPONSE" );

                            onInvalidConnection?.Invoke( );
                        }

                        return false;
                    }


                    if (invalid.Count > 0)
                    {
                        onInvalidIP?.Invoke( );
                    }

                    lock (retryHosts)
                    {
                        // A retry timer starts only when hosts are queued and none is already
                        // pending.
                        if (retryHosts.Count > 0 && searchTimer == null)
                        {
                            searchTimer = new SOLNOTECTimer( Search, cSearchSeconds, false, false );
                        }
                    }


                    return true;
                }

            }
            catch (Exception e)
            {
                onException?.Invoke( $"{cMe}::{nameof( Link )}", e );
            }

            return false;
        }

        #endregion
        #region ▼  DISCOVER  ▼  -------------------------------- (DISCOVER)

        /// <summary>
        /// Returns address-to-name pairs for accepted services; if seconds is zero or less, it
        /// returns an empty map without browsing. On an exception, whatever was gathered so far is
        /// returned.
        /// </summary>
        public Dictionary<string, string> discover(int seconds = 3)
        {
            onConsole?.Invoke( $"{cMe}::{nameof( discover )} / seconds=[{seconds}]" );

            var hosts = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );

            if (seconds <= 0)
            {
                return hosts;
            }

            try
            {
                using var mdns = new SOLNOTECMdns( );

                mdns.onConsole   = onConsole;
                mdns.onException = onException;

                foreach (var service in mdns.Browse( cService, seconds ))
                {
                    if (service.Txt == null || !service.Txt.TryGetValue( "project_name", out var projectName ))
                    {
                        projectName = string.Empty;
                    }

                    if (service.Txt == null || !service.Txt.TryGetValue( "friendly_name", out var friendlyName ))
                    {
                        friendlyName = string.Empty;
                    }

                    // Any one of the three fields containing cProject is enough, so a service
                    // named "ratgdo-garage" with no TXT data is accepted.
                    var accepted = Matches( projectName, cProject ) || Matches( service.Name, cProject ) || Matches( friendlyName, cProject );

                    onConsole?.Invoke( $"{cMe}::{nameof( discover )} / STEP=[{service}] / PROJECT=[{projectName}] / ACCEPTED=[{( accepted ? "YES" : "NO" )}]" );

                    // The first accepted service for an address wins. Its name is the friendly
                    // name if set, else the service name, else empty.
                    if (accepted && !string.IsNullOrEmpty( service.Address ) && !hosts.ContainsKey( service.Address ))
                    {
                        hosts[ service.Address ] = friendlyName != string.Empty ? friendlyName : service.Name ?? string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke( $"{cMe}::{nameof( discover )}", e );
            }

            return hosts;
        }

        #endregion
        #region ▼  PRIVATE  ▼  ------------------------------ (PRIVATE)

        /// <summary>
        /// Case-insensitive substring test that treats null text as empty, so Matches(null,
        /// "ratgdo") is false.
        /// </summary>
        private static bool Matches(string text, string value)
        {
            return ( text ?? string.Empty ).IndexOf( value, StringComparison.OrdinalIgnoreCase ) >= 0;
        }



        /// <summary>
        /// Probes each host and returns the ones that did not identify and were not answered
        /// duplicates; unanswered separately lists the hosts that gave no answer. Hosts whose
        /// address already has a board are skipped. If disposal starts, both lists are returned as
        /// built so far.
        /// </summary>
        private List<string> Probe(Dictionary<string, string> hosts, out List<string> unanswered)
        {
            onConsole?.Invoke( $"{cMe}::{nameof( Probe )} / hosts.Count=[{hosts.Count}]" );

            var invalid = new List<string>( );

            unanswered = new List<string>( );

            foreach (var host in hosts)
            {
                #region  TIMEOUT / BOARD EXISTS?

                if (isDisposing)
                {
                    return invalid;
                }

                lock (boardList)
                {
                    if (boardList.Exists( board => board.Address == host.Key ))
                    {
                        continue;
                    }
                }

                #endregion
                #region  BUILD CANDIDATE

                // Each candidate is wired to this class's callbacks, so identification goes to
                // AddBoard and device and offline events reach the handlers below.
                var candidate = new RatgdoBoard( host.Key, host.Value, onConsole, onException );

                candidate.onIdentify    = AddBoard;
                candidate.onDeviceAdded = EventAdd;
                candidate.onDeviceChanged= EventUpdate;

                candidate.onOffline     = EventBoardUpdate;

                #endregion
                #region  IDENTIFY / RESPONDED?

                var answered = candidate.bringUp( );

                // An identified candidate is kept and not disposed.
                if (candidate.isIdentified)
                {
                    continue;
                }


                #region  INVALID UNLESS ANSWERED AS DUPLICATE

                // Truth table: no answer is invalid, an answer that is not a duplicate is invalid,
                // and only an answered duplicate is valid.
                if (answered == false || candidate.isDuplicate == false)
                {
                    invalid.Add( host.Key );
                }

                #endregion
                #region  UNANSWERED: REMEMBER FOR RETRY

                // A host counts as unanswered only when bringUp returned false and the candidate
                // never recorded an answer.
                if (answered == false && candidate.isAnswered == false)
                {
                    unanswered.Add( host.Key );
                }

                #endregion
                #region  DESTROY CANDIDATE / SYNC PRIMARY

                // Key is read before Dispose so the primary board can still be found afterwards.
                var identity = candidate.Key;

                candidate.Dispose( );

                if (candidate.isDuplicate == false)
                {
                    continue;
                }

                RatgdoBoard primary;

                lock (boardList)
                {
                    primary = boardList.FirstOrDefault( board => board.Key == identity );
                }

                // A duplicate answer tells the primary board it was seen at this address. The re-point is
                // only sent when the primary is not streaming.
                if (primary != null && primary.isStreaming == false)
                {
                    primary.repoint( host.Key );
                }
                #endregion
                #endregion
            }

            return invalid;
        }



        /// <summary>
        /// Used as onIdentify; refuses during disposal or when a board with the same Key exists,
        /// which lets one board answering at two addresses be stored once.
        /// </summary>
        private bool AddBoard(RatgdoBoard board)
        {
            onConsole?.Invoke( $"{cMe}::{nameof( AddBoard )}(board) / board=[{board}]" );

            lock (boardList)
            {
                #region  NO ADD WHILE DISCONNECTING OR IF ALREADY ADDED

                if (isDisposing || boardList.Exists( within => within.Key == board.Key ))
                {
                    return false;
                }

                #endregion
                #region  ADD

                boardList.Add( board );

                return true;

                #endregion
            }
        }



        private void EventAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke( $"{cMe}::{nameof( EventAdd )}(device) / device=[{device}]" );

            onAdd?.Invoke( device );
        }



        /// <summary>
        /// isOnline is recomputed from all boards before the change is passed on, so listeners see
        /// the updated state.
        /// </summary>
        private void EventUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke( $"{cMe}::{nameof( EventUpdate )} / board=" + device?.ID );

            isOnline = Boards.Any( within => within.isOnline );

            onUpdate?.Invoke( device );
        }

        #endregion
        #region ▼  PRIVATE / EVENTS  ▼  ------------------- (PRIVATE / EVENTS)

        /// <summary>
        /// Runs when a board goes offline and schedules a Search if none is pending. isDisposing is
        /// checked again under linkLock because Dispose can start between the first check and
        /// taking the lock.
        /// </summary>
        private void EventBoardUpdate(RatgdoBoard board)
        {
            onConsole?.Invoke( $"{cMe}::{nameof( EventBoardUpdate )} / board=[{board}]" );

            if (isDisposing)
            {
                return;
            }

            isOnline = Boards.Any( within => within.isOnline );

            lock (linkLock)
            {
                #region  IGNORE IF RUNNING OR SHUTTING DOWN

                if (searchTimer != null || isDisposing)
                {
                    return;
                }

                #endregion
                #region  RE-START TIMER

                searchTimer = new SOLNOTECTimer( Search, cSearchSeconds, false, false );

                #endregion
            }

        }



        /// <summary>
        /// Timer callback. It disposes its own timer and clears the field at the start, so a new
        /// one can be created at the end or from EventBoardUpdate while it runs.
        /// </summary>
        private void Search()
        {
            onConsole?.Invoke( $"{cMe}::{nameof( Search )}" );

            try
            {
                lock (linkLock)
                {
                    #region  CLOSE TIMER / TEST IF RUN

                    searchTimer?.Dispose( );
                    searchTimer = null;

                    List<string> retry;

                    lock (retryHosts)
                    {
                        retry = retryHosts.ToList( );
                    }

                    // Skips the round only when nothing is queued and every board is online.
                    if (isDisposing || retry.Count == 0 && Boards.All( board => board.isOnline ))
                    {
                        return;
                    }

                    #endregion
                    #region  DISCOVER ALL

                    // A fixed three-second browse, independent of the discoverySeconds passed to
                    // Link.
                    var discovered = discover( 3 );

                    #endregion
                    #region  INCLUDE LAST-GIVEN IP BACK FOR UNANSWERED ONES

                    foreach (var ip in retry)
                    {
                        if (discovered.ContainsKey( ip ))
                        {
                            continue;
                        }

                        if (givenHosts.Contains( ip, StringComparer.OrdinalIgnoreCase ))
                        {
                            discovered[ ip ] = string.Empty;
                        }
                    }

                    #endregion
                    #region  RESYNC DEVICES

                    // Boards already at a probed address are skipped, so this finds new boards and
                    // sends re-points for duplicates.
                    Probe( discovered, out var unanswered );


                    lock (retryHosts)
                    {
                        // A retry host stays queued only if it was probed in this round and is
                        // still unanswered; hosts not rediscovered drop out.
                        retryHosts.RemoveAll( ip => !unanswered.Contains( ip ) );
                    }

                    #endregion
                    #region  TIMER LOOP
                    isLinked = Boards.Count > 0;
                    isOnline = Boards.Any( board => board.isOnline );

                    lock (retryHosts)
                    {
                        if (isDisposing == false)
                        {
                            // Rescheduling continues while hosts are queued or any board is not
                            // streaming, so one non-streaming board keeps the cycle running every
                            // cSearchSeconds.
                            if (retryHosts.Count > 0 || Boards.Any( board => board.isStreaming == false ))
                            {
                                searchTimer = new SOLNOTECTimer( Search, cSearchSeconds, false, false );
                            }
                        }

                    }

                    #endregion
                }
            }
            catch (Exception e)
            {
                onException?.Invoke( $"{cMe}::{nameof( Search )}", e );
            }
        }

        #endregion
    }
    #endregion
}
#endregion
