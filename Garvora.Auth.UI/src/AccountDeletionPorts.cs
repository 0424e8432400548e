using System;
using System.Threading.Tasks;

namespace Garvora.Auth.UI;

/// <summary>Ports that take the owner to exports, their browser and out of the account.</summary>
public sealed record AccountDeletionPorts(
    Func<string, string>? ExportUrl = null,
    Func<string, bool>? OpenBrowser = null,
    Func<Task>? SignOut = null);
