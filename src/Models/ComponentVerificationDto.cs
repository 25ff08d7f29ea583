using System.Collections.Generic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Models
{
    // The result of verifying an applied component — "did this one go in right, or did the tool
    // only say it did?" Compares THIS instance's actual children against a reference signature
    // and lists the differences found.
    public sealed record ComponentVerificationDto(
        string Guid,
        int? Id,
        string Status,
        ComponentChildrenSignature Children,     // THIS instance's actual children
        ComponentChildrenSignature Reference,    // what the children are compared against
        bool Matches,
        IReadOnlyList<string> Differences,
        string Summary);
}
