namespace GuardDesk {
  sealed class DnsInterfaceObservation {
    internal int Index;
    internal string Name;
    internal string Source;
    internal string Reason;
    internal bool? Tunnel;
  }
}
