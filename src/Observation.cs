/*
 * Holds an address and a country as plain fields.
 */
namespace GuardDesk
{
    internal sealed class Observation
    {
        internal string Address;
        internal string Country;
    }
}
