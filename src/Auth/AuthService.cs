using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;
using Draveria.Desktop.Services;

namespace Draveria.Desktop.Auth;

internal enum LoginResult
{
    Success,
    /// <summary>
    /// A second factor must be verified before sign-in completes.
    /// </summary>
    RequiresTwoFactor,
}

internal enum AuthState
{
    Loading,
    Unauthenticated,
    Authenticated,
}
