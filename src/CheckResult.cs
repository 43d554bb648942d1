/*
 * Holds the data for one check row. It has public display fields, plus internal evidence that
 * other checks fill in and read, such as Fake-IP matches, a DNS path sample and the observation
 * time.
 */
using System;

namespace GuardDesk
{
    public sealed class CheckResult
    {
        public string Id, Group, Advice, Value, Country, Name, State, Detail;
        internal string UnknownReason, AddressState, CountryState, PathSummary;
        internal bool?[] FakeIpMatches;
        internal bool FakeIpCacheEmpty;
        internal bool AutomaticFakeIp;
        internal CheckResult DnsPathSample;
        internal string DnsInterfaceSummary;
        internal bool DnsObservedInterface;
        internal DateTime? ObservedAt;
    }
}
