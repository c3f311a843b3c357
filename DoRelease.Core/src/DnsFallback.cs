using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DoRelease.Core
{
    /// <summary>
    /// Process-wide DNS fallback for hostnames the OS resolver cannot serve, or serves only with
    /// placeholder addresses such as those a VPN hands out. Queries go over DoH to public providers,
    /// and every DoH answer is screened before it is cached or handed back.
    /// Thread-safe; one shared instance serves the whole process.
    /// </summary>
    public sealed class DnsFallback
    {
        private const int SystemLookupTimeoutMs = 4_000;
        private const int DohProviderTimeoutMs = 3_000;
        private const int DohTotalTimeoutMs = 9_000;
        private const int MinTtlSeconds = 60;
        private const int MaxTtlSeconds = 30 * 60;
        private const int SystemCacheSeconds = 60;
        private const int FailureCacheSeconds = 120;
        private const int MaxCacheEntries = 256;

        public static DnsFallback Shared { get; } = new();

        /// <summary>Wired by the GUI; Core stays UI-free. Reports each host's fallback once.</summary>
        public static Action<string>? Log { get; set; }

        private readonly Func<string, CancellationToken, Task<IPAddress[]>> _system;
        private readonly Func<DohProvider, byte[], CancellationToken, Task<byte[]>> _doh;
        private readonly DohProvider[] _providers;
        private readonly Func<IPAddress, bool> _usable;
        private readonly Func<long> _clockMs;
        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
        private readonly ConcurrentDictionary<string, bool> _suspect = new();
        private readonly ConcurrentDictionary<string, bool> _logged = new();
        private readonly ConcurrentDictionary<string, Task<ResolvedAddresses>> _inflight = new();

        private sealed class CacheEntry
        {
            public readonly ResolvedAddresses Value;
            public readonly long ExpiresMs;
            public CacheEntry(ResolvedAddresses value, long expiresMs) { Value = value; ExpiresMs = expiresMs; }
        }

        public DnsFallback() : this(null, null, null, null, null, null) { }

        // 'dohValidation' overrides the certificate check of the default DoH client; the public
        // constructor passes null, which keeps the ordinary validation.
        internal DnsFallback(Func<string, CancellationToken, Task<IPAddress[]>>? system,
            Func<DohProvider, byte[], CancellationToken, Task<byte[]>>? doh,
            DohProvider[]? providers, Func<IPAddress, bool>? usable, Func<long>? clockMs,
            RemoteCertificateValidationCallback? dohValidation)
        {
            _system = system ?? ((host, _) => Dns.GetHostAddressesAsync(host));
            _doh = doh ?? ((provider, query, token) => DohClient.QueryAsync(provider, query, token, dohValidation));
            _providers = providers ?? DefaultProviders;
            _usable = usable ?? DnsAddressFilter.IsUsable;
            _clockMs = clockMs ?? (() => (long)(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency));
        }

        /// <summary>
        /// Records that a connection to the system-resolved address of this host failed. Later
        /// lookups skip the OS resolver and go straight to DoH; a cached system answer is dropped.
        /// </summary>
        public void MarkSuspect(string host)
        {
            host = Normalize(host);
            _suspect[host] = true;
            // Only a system-sourced cache entry is dropped. A DoH answer stays cached, because the
            // failed connection concerned the OS-resolved address.
            if (_cache.TryGetValue(host, out var entry) && entry.Value.Source == DnsSource.System)
                _cache.TryRemove(host, out _);
        }

        public bool IsSuspect(string host) => _suspect.ContainsKey(Normalize(host));

        /// <summary>
        /// Resolves through the OS first (unless the host is suspect). Only when that yields nothing
        /// the filter accepts does it ask the DoH providers in order, querying A and AAAA together;
        /// DoH addresses the filter rejects are dropped. If DoH fails too, the unfiltered system
        /// answer is returned when there is one; otherwise the failure is thrown.
        /// </summary>
        public Task<ResolvedAddresses> ResolveAsync(string host, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(host))
                throw new ArgumentException("Empty host.", nameof(host));
            host = Normalize(host);
            // Literal addresses bypass the cache and the filter entirely, so a private IP typed in
            // by the user still resolves.
            if (IPAddress.TryParse(host, out var literal))
                return Task.FromResult(new ResolvedAddresses(new[] { literal }, DnsSource.System, null));
            if (_cache.TryGetValue(host, out var entry))
            {
                // The clock is Stopwatch-based, so expiry is unaffected by changes to the
                // wall-clock time.
                if (_clockMs() < entry.ExpiresMs)
                    return Task.FromResult(entry.Value);
                _cache.TryRemove(host, out _);
            }

            // The fallback may try several DoH providers (each capped at 3 s, all together at 9 s);
            // without de-duplication, concurrent callers for the same host would repeat all of it.
            for (;;)
            {
                var completion = new TaskCompletionSource<ResolvedAddresses>(TaskCreationOptions.RunContinuationsAsynchronously);
                // TryAdd and TryGetValue can both fail when the owning lookup finishes and removes
                // itself between the two calls. The loop then retries, and the caller either
                // becomes the new owner or joins a newer lookup.
                if (_inflight.TryAdd(host, completion.Task))
                {
                    // Observe a fault unconditionally: joiners may be waiting under an already-cancelled
                    // token, and a faulted task nobody awaits would otherwise be an unobserved exception.
                    completion.Task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    // This runs without the caller's token on purpose. Joiners share this task, so
                    // one caller cancelling must not end the lookup for the others. WaitAsync only
                    // detaches this caller.
                    _ = RunAsync(host, completion);
                    return WaitAsync(completion.Task, cancellationToken);
                }
                if (_inflight.TryGetValue(host, out var pending))
                    return WaitAsync(pending, cancellationToken);
            }
        }

        private async Task RunAsync(string host, TaskCompletionSource<ResolvedAddresses> completion)
        {
            try { completion.SetResult(await ResolveCoreAsync(host).ConfigureAwait(false)); }
            catch (Exception e) { completion.SetException(e); }
            finally { _inflight.TryRemove(host, out _); }
        }

        private async Task<ResolvedAddresses> ResolveCoreAsync(string host)
        {
            IPAddress[]? raw = null;
            string reason;
            if (_suspect.ContainsKey(host))
            {
                // The address DNS handed out for this host was just shown to be dead; re-deciding with
                // another blocking OS lookup would be the very thing making every attempt slow.
                reason = "connection to the system-resolved address failed earlier";
            }
            else
            {
            reason = "system DNS failed";
            // The system lookup cannot be cancelled. WithTimeout abandons it after 4 s, and any
            // exception becomes the reason text used by the once-only log.
            try { raw = await WithTimeout(_system(host, CancellationToken.None), SystemLookupTimeoutMs).ConfigureAwait(false); }
            catch (Exception e) { reason = "system DNS failed (" + e.GetType().Name + ")"; }
            if (raw != null)
            {
                var usable = raw.Where(_usable).ToList();
                if (usable.Count > 0)
                    return Store(host, new ResolvedAddresses(usable, DnsSource.System, null), SystemCacheSeconds);
                // Only the first rejected address is quoted, to keep the log line short. raw is
                // non-empty here, so raw[0] exists.
                reason = raw.Length == 0 ? "system DNS returned no address" : "system DNS returned only unusable addresses (" + raw[0] + ")";
            }
            }

            var (answer, ttl) = await TryDohAsync(host).ConfigureAwait(false);
            if (answer != null)
            {
                // The TTL is clamped to 60 s through 30 min. ttl is uint.MaxValue when the answer
                // carried no address records, which clamps to 1800 s. A 5 s TTL becomes 60 s.
                Store(host, answer, (int)Math.Min((uint)MaxTtlSeconds, Math.Max((uint)MinTtlSeconds, ttl)));
                LogOnce(host, reason, answer);
                return answer;
            }

            // raw is still null when the host was suspect or the first system lookup failed. One
            // more system attempt gives a last chance before throwing.
            if (raw == null)
            {
                // This exception is discarded on purpose. The caller sees HostNotFound below
                // instead.
                try { raw = await WithTimeout(_system(host, CancellationToken.None), SystemLookupTimeoutMs).ConfigureAwait(false); }
                catch (Exception) { raw = null; }
            }
            if (raw is { Length: > 0 })
                return Store(host, new ResolvedAddresses(raw, DnsSource.System, null), FailureCacheSeconds);
            throw new SocketException((int)SocketError.HostNotFound);
        }

        /// <summary>Asks each provider in turn for A and AAAA at once, within the 9 s total budget.</summary>
        private async Task<(ResolvedAddresses?, uint)> TryDohAsync(string host)
        {
            var deadline = _clockMs() + DohTotalTimeoutMs;
            foreach (var provider in _providers)
            {
                // A slow provider consumes the shared 9 s budget. Example: three providers timing
                // out at 3 s each exhaust it, and the rest are skipped.
                var remainingMs = deadline - _clockMs();
                if (remainingMs <= 0) break;
                var providerBudget = (int)Math.Min(DohProviderTimeoutMs, remainingMs);
                var addresses = new System.Collections.Generic.List<IPAddress>();
                var minTtl = uint.MaxValue;
                var answered = false;
                using var cts = new CancellationTokenSource(providerBudget);
                var a = QueryAsync(provider, host, DnsMessage.TypeA, cts.Token);
                var aaaa = QueryAsync(provider, host, DnsMessage.TypeAaaa, cts.Token);
                // QueryAsync turns every failure into null, so WhenAll never throws here. A
                // provider counts as answered when either the A or the AAAA query parsed.
                foreach (var answer in await Task.WhenAll(a, aaaa).ConfigureAwait(false))
                {
                    if (answer == null) continue;
                    answered = true;
                    addresses.AddRange(answer.Addresses);
                    if (answer.MinTtlSeconds < minTtl) minTtl = answer.MinTtlSeconds;
                }
                // A provider that answered only with NXDOMAIN or unusable addresses does not stop
                // the search. The next provider is still asked.
                if (!answered) continue;
                // IPv4 addresses are placed first, so callers that connect in list order try A
                // records before AAAA.
                var ordered = addresses.Where(_usable).OrderBy(addr => addr.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToList();
                if (ordered.Count > 0)
                    return (new ResolvedAddresses(ordered, DnsSource.DoH, provider.TlsName + " " + provider.Address), minTtl);
            }
            return (null, 0);
        }

        private async Task<DnsAnswer?> QueryAsync(DohProvider provider, string host, ushort type, CancellationToken token)
        {
            try
            {
                var query = DnsMessage.BuildQuery(host, type, out var id);
                // WaitAsync lets the per-provider timeout end the wait even if the injected DoH
                // delegate ignores the token.
                var response = await WaitAsync(_doh(provider, query, token), token).ConfigureAwait(false);
                return DnsMessage.ParseResponse(response, id, host, type);
            }
            catch (Exception)
            {
                // Any failure, including cancellation, a malformed reply or a server error, means
                // this provider gave no answer for this record type.
                return null;
            }
        }

        private ResolvedAddresses Store(string host, ResolvedAddresses value, int ttlSeconds)
        {
            // The cache is cleared wholesale instead of evicting single entries. This bounds
            // memory at 256 hosts without any order tracking, at the cost of occasional full
            // refills.
            if (_cache.Count >= MaxCacheEntries) _cache.Clear();
            _cache[host] = new CacheEntry(value, _clockMs() + ttlSeconds * 1000L);
            return value;
        }

        private void LogOnce(string host, string reason, ResolvedAddresses resolved)
        {
            var log = Log;
            // _logged is only written when a sink is set, so hosts resolved before Log is wired
            // will still log later. A throwing log sink must never fail the resolution.
            if (log == null || !_logged.TryAdd(host, true)) return;
            try { log("DNS fallback for " + host + ": " + reason + "; resolved over DoH by " + resolved.Provider + " to " + string.Join(", ", resolved.Addresses.Select(a => a.ToString()))); }
            catch (Exception) { }
        }

        /// <summary>
        /// This gives one key for "Example.COM.", "[::1]" and "example.com", so the cache, the
        /// suspect set and the in-flight lookups all agree.
        /// </summary>
        private static string Normalize(string host) => host.Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();

        /// <summary>Abandons a blocking system lookup that exceeds its budget; the lookup itself
        /// cannot be cancelled, so it finishes and is discarded.</summary>
        private static async Task<T> WithTimeout<T>(Task<T> task, int milliseconds)
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds)).ConfigureAwait(false) != task)
            {
                // The abandoned task may still fault later. Reading its exception keeps that fault
                // from surfacing as unobserved.
                task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException();
            }
            return await task.ConfigureAwait(false);
        }

        /// <summary>Returns once either the task or the token completes — cancellation must not wait
        /// for the DoH exchange itself to drain.</summary>
        private static async Task<T> WaitAsync<T>(Task<T> task, CancellationToken token)
        {
            // An uncancellable token such as None needs no registration, and an already completed
            // task needs no race.
            if (task.IsCompleted || !token.CanBeCanceled) return await task.ConfigureAwait(false);
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (token.Register(state => ((TaskCompletionSource<bool>)state!).TrySetResult(true), cancelled))
            {
                // Cancellation must win promptly but the DoH exchange behind the task keeps running and
                // keeps its own bounded lifetime; do not abandon it silently as a fault.
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                {
                    task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    throw new OperationCanceledException(token);
                }
            }
            return await task.ConfigureAwait(false);
        }

        internal static DohProvider[] DefaultProviders => new DohProvider[]
        {
            new(IPAddress.Parse("1.1.1.1"), "cloudflare-dns.com", 443),
            new(IPAddress.Parse("8.8.8.8"), "dns.google", 443),
            new(IPAddress.Parse("9.9.9.9"), "dns.quad9.net", 443),
            new(IPAddress.Parse("1.0.0.1"), "cloudflare-dns.com", 443),
            new(IPAddress.Parse("8.8.4.4"), "dns.google", 443),
            new(IPAddress.Parse("2606:4700:4700::1111"), "cloudflare-dns.com", 443),
            new(IPAddress.Parse("2001:4860:4860::8888"), "dns.google", 443),
        };
    }

    internal static class DohClient
    {
        private const int MaxResponseBytes = 4096;

        /// <summary>
        /// Sends one RFC 8484 GET query over a dedicated TLS connection to the provider's address,
        /// using its TLS name. The answer must be HTTP 200 with type application/dns-message and
        /// no larger than 4 KiB.
        /// </summary>
        public static async Task<byte[]> QueryAsync(DohProvider provider, byte[] query, CancellationToken cancellationToken,
            RemoteCertificateValidationCallback? validation = null)
        {
            using var connection = await Http1Connection.ConnectAsync(new[] { provider.Address }, provider.Port,
                provider.TlsName, validation, cancellationToken).ConfigureAwait(false);
            // Cancellation disposes the connection, which interrupts a blocked read.
            using var registration = connection.Register(cancellationToken);
            var request = "GET /dns-query?dns=" + DnsMessage.ToBase64Url(query) + " HTTP/1.1\r\n" +
                "Host: " + provider.TlsName + "\r\n" +
                "Accept: application/dns-message\r\n" +
                "Connection: close\r\n\r\n";
            await connection.WriteAsync(System.Text.Encoding.ASCII.GetBytes(request), cancellationToken).ConfigureAwait(false);
            var head = await connection.ReadHeadAsync(cancellationToken).ConfigureAwait(false);
            if (head.Status != 200)
                throw new IOException("DoH provider answered HTTP " + head.Status + ".");
            var contentType = (head.First("Content-Type") ?? "").Split(';')[0].Trim();
            if (!string.Equals(contentType, "application/dns-message", StringComparison.OrdinalIgnoreCase))
                throw new IOException("DoH response is not application/dns-message.");
            // The declared length is rejected early. The read loop below still enforces 4096
            // bytes, so a missing or false Content-Length cannot exceed the cap.
            var declared = Http1Connection.ParseContentLength(head);
            if (declared > MaxResponseBytes)
                throw new IOException("DoH response too large.");
            using var body = connection.OpenBody(head, false);
            using var result = new MemoryStream();
            var chunk = new byte[1024];
            for (;;)
            {
                var read = await body.ReadAsync(chunk, 0, chunk.Length, cancellationToken).ConfigureAwait(false);
                if (read <= 0) break;
                if (result.Length + read > MaxResponseBytes)
                    throw new IOException("DoH response too large.");
                result.Write(chunk, 0, read);
            }
            return result.ToArray();
        }
    }

    /// <summary>The usable answers of one DNS message (RFC 1035).</summary>
    internal sealed class DnsAnswer
    {
        public DnsAnswer(int rcode, System.Collections.Generic.List<IPAddress> addresses, uint minTtlSeconds)
        {
            RCode = rcode; Addresses = addresses; MinTtlSeconds = minTtlSeconds;
        }
        public int RCode { get; }
        public System.Collections.Generic.List<IPAddress> Addresses { get; }
        /// <summary>Minimum usable record TTL; <see cref="uint.MaxValue"/> when there is none.</summary>
        public uint MinTtlSeconds { get; }
    }

    /// <summary>
    /// DNS wire format (RFC 1035). Built by hand so no extra assembly ships: DoH GET carries the raw
    /// message base64url-encoded in <c>dns</c> (RFC 8484).
    /// </summary>
    internal static class DnsMessage
    {
        public const ushort TypeA = 1;
        public const ushort TypeAaaa = 28;
        private const ushort TypeCname = 5;
        private const ushort ClassIn = 1;
        private const int MaxPointerHops = 64;
        private const int MaxNameLength = 255;

        public static byte[] BuildQuery(string host, ushort type, out ushort id)
        {
            var nonce = new byte[2];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(nonce);
            // The query ID comes from a cryptographic random source. ParseResponse rejects any
            // reply whose ID does not match.
            id = (ushort)((nonce[0] << 8) | nonce[1]);
            return BuildQuery(host, type, id);
        }

        public static byte[] BuildQuery(string host, ushort type, ushort id)
        {
            if (string.IsNullOrEmpty(host)) throw new ArgumentException("Empty host.", nameof(host));
            // The name is IDN-mapped and lowercased here. ParseResponse recomputes it the same
            // way, so the echoed question is compared with the same form.
            var name = new System.Globalization.IdnMapping().GetAscii(host.TrimEnd('.')).ToLowerInvariant();
            if (name.Length == 0 || name.Length > 253)
                throw new ArgumentException("Invalid host name length.", nameof(host));
            var message = new System.Collections.Generic.List<byte>(name.Length + 18)
            {
                (byte)(id >> 8), (byte)(id & 0xFF), 1, 0, 0, 1, 0, 0, 0, 0, 0, 0
            };
            foreach (var label in name.Split('.'))
            {
                if (label.Length == 0 || label.Length > 63) throw new ArgumentException("Invalid host label.", nameof(host));
                message.Add((byte)label.Length);
                foreach (var c in label)
                {
                    // Only printable ASCII without a space is accepted, which keeps label bytes
                    // equal to characters. IdnMapping has already converted non-ASCII names.
                    if (c > '~' || c < '!') throw new ArgumentException("Invalid host character.", nameof(host));
                    message.Add((byte)c);
                }
            }
            message.Add(0);
            message.Add((byte)(type >> 8)); message.Add((byte)type);
            message.Add(0); message.Add(1); // IN
            return message.ToArray();
        }

        public static string ToBase64Url(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>Validates ID, response flag, opcode and question, then returns the IN-class A/AAAA
        /// records (names may be compressed; CNAME records are bounds-checked, other types skipped).</summary>
        public static DnsAnswer ParseResponse(byte[] message, ushort expectedId, string host, ushort expectedType)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (message.Length < 12) throw new InvalidDataException("DNS message shorter than its header.");
            if ((message[0] << 8 | message[1]) != expectedId) throw new InvalidDataException("DNS response ID mismatch.");
            var flags = (message[2] << 8) | message[3];
            if ((flags & 0x8000) == 0) throw new InvalidDataException("DNS message is not a response.");
            if (((flags >> 11) & 0xF) != 0) throw new InvalidDataException("DNS response opcode is not QUERY.");
            var rcode = flags & 0xF;
            var questions = (message[4] << 8) | message[5];
            var answers = (message[6] << 8) | message[7];
            if (questions != 1) throw new InvalidDataException("DNS response must echo exactly one question.");
            var position = 12;
            var echoedName = ReadName(message, ref position);
            if (position + 4 > message.Length) throw new InvalidDataException("DNS question truncated.");
            var echoedType = (message[position] << 8) | message[position + 1];
            var echoedClass = (message[position + 2] << 8) | message[position + 3];
            position += 4;
            var expectedName = new System.Globalization.IdnMapping().GetAscii(host.TrimEnd('.')).ToLowerInvariant();
            if (!string.Equals(echoedName, expectedName, StringComparison.OrdinalIgnoreCase) ||
                echoedType != expectedType || echoedClass != ClassIn)
                throw new InvalidDataException("DNS response question does not match the query.");
            // NXDOMAIN is a valid answer with no addresses. It does not raise an error, so the
            // provider counts as having answered.
            if (rcode == 3)
                return new DnsAnswer(rcode, new System.Collections.Generic.List<IPAddress>(), uint.MaxValue);
            if (rcode != 0)
                throw new InvalidDataException("DNS server failure (RCODE " + rcode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").");
            var addresses = new System.Collections.Generic.List<IPAddress>();
            var minTtl = uint.MaxValue;
            for (var i = 0; i < answers; i++)
            {
                ReadName(message, ref position);
                if (position + 10 > message.Length) throw new InvalidDataException("DNS record header truncated.");
                var type = (message[position] << 8) | message[position + 1];
                var cls = (message[position + 2] << 8) | message[position + 3];
                var ttl = ((uint)message[position + 4] << 24) | ((uint)message[position + 5] << 16) |
                    ((uint)message[position + 6] << 8) | message[position + 7];
                var length = (message[position + 8] << 8) | message[position + 9];
                position += 10;
                // The record length is checked against the remaining bytes before anything is read
                // or skipped. This keeps position within the message for the next record.
                if (length > message.Length - position) throw new InvalidDataException("DNS record data exceeds the message.");
                if (cls != ClassIn) { position += length; continue; }
                if (type == TypeA)
                {
                    if (length != 4) throw new InvalidDataException("A record length is not 4.");
                    addresses.Add(new IPAddress(Slice(message, position, 4)));
                    if (ttl < minTtl) minTtl = ttl;
                }
                else if (type == TypeAaaa)
                {
                    if (length != 16) throw new InvalidDataException("AAAA record length is not 16.");
                    addresses.Add(new IPAddress(Slice(message, position, 16)));
                    if (ttl < minTtl) minTtl = ttl;
                }
                else if (type == TypeCname)
                {
                    // Walk the alias name only to bound it inside the record; the answer is the address.
                    var namePosition = position;
                    ReadName(message, ref namePosition);
                    // The alias name must end within its own record's data.
                    if (namePosition > position + length) throw new InvalidDataException("CNAME target exceeds its record.");
                }
                position += length;
            }
            return new DnsAnswer(0, addresses, minTtl);
        }

        private static byte[] Slice(byte[] source, int offset, int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(source, offset, result, 0, count);
            return result;
        }

        /// <summary>Decodes a possibly compressed name starting at <paramref name="position"/>, which
        /// is left just past the name (after its terminator, or after its first pointer). Pointers
        /// must point strictly earlier than where they start and are hop-limited, so a malicious
        /// message can neither loop nor consume unbounded length.</summary>
        internal static string ReadName(byte[] message, ref int position)
        {
            var labels = new System.Text.StringBuilder();
            var cursor = position;
            var resumeAt = -1;
            var hops = 0;
            for (;;)
            {
                if (cursor >= message.Length) throw new InvalidDataException("DNS name runs past the message.");
                var length = message[cursor];
                if (length == 0) { cursor++; break; }
                var kind = length & 0xC0;
                if (kind == 0xC0)
                {
                    if (cursor + 1 >= message.Length) throw new InvalidDataException("DNS pointer truncated.");
                    var target = ((length & 0x3F) << 8) | message[cursor + 1];
                    // Compression pointers must point strictly backwards. Each hop therefore moves
                    // the cursor to a smaller offset, so a chain cannot loop. The hop limit of 64
                    // also caps the work on a crafted message.
                    if (target >= cursor) throw new InvalidDataException("DNS pointer does not point backwards.");
                    if (++hops > MaxPointerHops) throw new InvalidDataException("DNS pointer chain too long.");
                    // Only the first pointer decides where the caller resumes: the name occupies
                    // two bytes there, and later hops only read earlier data. Example: a name
                    // written as one label and then a pointer leaves position just past that
                    // pointer's two bytes.
                    if (resumeAt < 0) resumeAt = cursor + 2;
                    cursor = target;
                    continue;
                }
                if (kind != 0) throw new InvalidDataException("Unsupported DNS label type.");
                cursor++;
                if (cursor + length > message.Length) throw new InvalidDataException("DNS label runs past the message.");
                // The check counts the separating dot before appending, so the assembled name
                // never exceeds 255 characters, however many pointers were followed.
                if (labels.Length + length + 1 > MaxNameLength) throw new InvalidDataException("DNS name too long.");
                if (labels.Length > 0) labels.Append('.');
                for (var i = 0; i < length; i++) labels.Append((char)message[cursor + i]);
                cursor += length;
            }
            // Without a pointer the name ends at its zero terminator. With one, it ends after the
            // first pointer, wherever the pointer chain led.
            position = resumeAt >= 0 ? resumeAt : cursor;
            return labels.ToString();
        }
    }

    /// <summary>
    /// Whether a resolved address is usable as a transport endpoint. A VPN may answer with
    /// placeholder addresses that accept TCP and then hang; private and non-routable addresses are
    /// therefore rejected.
    /// </summary>
    internal static class DnsAddressFilter
    {
        /// <summary>Rejects unspecified, loopback, private (10/8, 172.16/12, 192.168/16, fc00::/7),
        /// shared (100.64/10), link-local and multicast or reserved addresses.</summary>
        public static bool IsUsable(IPAddress? address)
        {
            if (address == null) return false;
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            var b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (b[0] == 0 || b[0] == 127 || b[0] == 10) return false;            // unspec / loopback / 10/8
                if (b[0] == 169 && b[1] == 254) return false;                        // link-local
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;           // 172.16/12
                if (b[0] == 192 && b[1] == 168) return false;                        // 192.168/16
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;          // 100.64/10
                if (b[0] >= 224) return false;                                       // multicast / reserved
                return true;
            }
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                var allZero = true;
                // Only the first 15 bytes are checked for zero, so that the last byte can tell ::
                // (0) apart from ::1 (1).
                for (var i = 0; i < 15; i++) allZero &= b[i] == 0;
                if (allZero && (b[15] == 0 || b[15] == 1)) return false;             // :: / ::1
                if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) return false;             // fe80::/10
                if ((b[0] & 0xFE) == 0xFC) return false;                             // fc00::/7
                if (b[0] == 0xFF) return false;                                      // multicast
                return true;
            }
            return false;
        }
    }

    /// <summary>Shared decisions for replaying an HTTP request after a DNS fallback: when a replay
    /// is permitted at all, and how to recognise a TLS authentication failure.</summary>
    internal static class DnsReplay
    {
        /// <summary>
        /// The host of a replayable request: an HTTPS GET without a body whose authority is a
        /// hostname. Returns null otherwise, including for a literal IP address.
        /// </summary>
        public static string? ReplayHost(System.Net.Http.HttpRequestMessage request)
        {
            if (request.Method != System.Net.Http.HttpMethod.Get) return null;
            if (request.Content != null) return null;
            var uri = request.RequestUri;
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps) return null;
            var host = uri.IdnHost;
            // IdnHost keeps the brackets around IPv6 literals, so they are trimmed before parsing.
            if (IPAddress.TryParse(host.Trim('[', ']'), out _)) return null;
            return host;
        }

        /// <summary>Headers and version copied into the owned replay: per-attempt state (the connection
        /// lease) and the consumed content are never carried over.</summary>
        public static System.Net.Http.HttpRequestMessage Clone(System.Net.Http.HttpRequestMessage request)
        {
            // The content is not copied. ReplayHost only admits requests that have no body.
            var clone = new System.Net.Http.HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version };
            clone.VersionPolicy = request.VersionPolicy;
            foreach (var header in request.Headers)
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return clone;
        }

        /// <summary>Whether the exception or any of its inner exceptions is a TLS authentication failure.</summary>
        public static bool HasAuthenticationFailure(Exception e)
        {
            for (var cursor = e; cursor != null; cursor = cursor.InnerException)
                if (cursor is System.Security.Authentication.AuthenticationException) return true;
            return false;
        }
    }
}
