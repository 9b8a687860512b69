/*
 * Declares shared types for the DraroTec namespace: marker classes that each expose a static
 * Instance, a string-pair predicate contract, an integer pair struct, and enums for execution
 * mode, response states, MFA providers and codes, and dispatcher transport and hosting.
 * IDraroTecClient.SendAsync is the one operation: it takes a DraroTecRequest plus a
 * DraroTecHostingConfig and yields a DraroTecResponse.
 */
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The private constructor stops other code from creating instances, so Instance acts as a single
/// identity value; the next four marker classes follow the same pattern.
/// </summary>
internal sealed class InternalMarkerA
{
    public static InternalMarkerA Instance = new InternalMarkerA();

    InternalMarkerA()
    {
    }
}

internal sealed class InternalMarkerB
{
    public static InternalMarkerB Instance = new InternalMarkerB();

    InternalMarkerB()
    {
    }
}

internal sealed class InternalMarkerC
{
    public static InternalMarkerC Instance = new InternalMarkerC();

    InternalMarkerC()
    {
    }
}

internal sealed class InternalMarkerD
{
    public static InternalMarkerD Instance = new InternalMarkerD();

    InternalMarkerD()
    {
    }
}

internal sealed class InternalMarkerE
{
    internal static InternalMarkerE Instance = new InternalMarkerE();
    InternalMarkerE()
    {
    }
}

internal interface IStringPairPredicate
{
    bool Matches(string first, string second);
}

internal struct IntPair
{
    public int First;
    public int Second;
}

namespace CytaTro.Server.DraroTec
{
    public enum ExecutionMode
    {
        Async = 0,

        Sync = 1
    }

    public interface IDraroTecClient
    {
        /// <summary>
        /// The token defaults to none, so callers may omit it.
        /// </summary>
        Task<DraroTecResponse> SendAsync(DraroTecRequest request, DraroTecHostingConfig hostingConfig, CancellationToken cancellationToken = default);
    }

    public enum ResponseStates
    {
        State_Uninitialized = -1,
        State_Success = 0,
        /// <summary>
        /// Values 1 through 32 are distinct powers of two, each using its own bit.
        /// </summary>
        State_ConnectionError = 1,
        State_ModuleError = 2,
        State_UnknownError = 4,
        State_ModuleMissingError = 8,
        State_LicensingError = 16,
        State_MFAError = 32
    }

    public enum MfaProvider
    {
        NotAvailable = 0,
        Generic_TOTP = 1,
        Yubikey = 2,
        Duo = 3
    }

    public enum MfaReturnCode
    {
        /// <summary>
        /// Every MFA return code is negative.
        /// </summary>
        NotAvailable = -1,
        ConfigureMfaProviderIsNotSupportedAnymore = -2,
        NoOrWrongMfaCodeProvided = -3,
        MfaConfigurationRequiredForUser = -4,
        MfaConfigurationAlreadyExistingForUser = -5,
        MfaDeny = -6
    }

    public enum BradeVanDispatcherTransportChannel
    {
        HttpClient = 0,
        DraroTecClient = 1,
        DataLoader = 2
    }

    public enum BradeVanServiceHostingMode
    {
        SelfHosted = 0,
        Local = 1
    }

    public enum BradeVanServiceHostingProtocol
    {
        Http = 0,
        Https = 1
    }
}
