/*
 * Declares the contract for the window that hosts the membership page and gates access to it. Also
 * declares the client that holds an access code and queries status, either for the current code or
 * for a given candidate.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace GuardDesk {
    internal interface IMembershipGuard : IDisposable {
        Window Window { get; }
        void AttachMembership(MembershipPage page, Func<bool> isValid);
        void SetMembershipAccess(bool allowed);
        void OpenWindow();
    }
    internal interface IMembershipClient {
        string GetOrCreateAccessCode();
        void UseAccessCode(string code);
        Task<MembershipStatus> GetStatusAsync();
        Task<MembershipStatus> GetStatusAsync(string candidateCode);
    }
}
