// Stand-in for the Windows BITS interop, written from the project's calls in src/Installer/BITS.
// Only the values the project or this stand-in uses are declared.

namespace BITSReference10_2;

/// <summary>Identifies a job; CreateJob hands one out.</summary>
public readonly struct GUID
{
    public GUID(Guid value) => Value = value;

    public Guid Value { get; }
}

public enum BG_JOB_TYPE
{
    BG_JOB_TYPE_DOWNLOAD,
}

public enum BG_JOB_PRIORITY
{
    BG_JOB_PRIORITY_FOREGROUND,
}

public enum BG_JOB_STATE
{
    /// <summary>Created, or not resumed yet.</summary>
    BG_JOB_STATE_SUSPENDED,
    /// <summary>Resumed, waiting for the server's answer.</summary>
    BG_JOB_STATE_QUEUED,
    BG_JOB_STATE_TRANSFERRING,
    /// <summary>All bytes are in the temporary file; Complete moves it into place.</summary>
    BG_JOB_STATE_TRANSFERRED,
    BG_JOB_STATE_ERROR,
    /// <summary>Completed: the file is at its destination.</summary>
    BG_JOB_STATE_ACKNOWLEDGED,
    BG_JOB_STATE_CANCELLED,
}

/// <summary>Where an error happened.</summary>
public enum BG_ERROR_CONTEXT
{
    /// <summary>The network: no connection, or no progress within the timeout.</summary>
    BG_ERROR_CONTEXT_GENERAL_TRANSPORT,
    /// <summary>The server answered with an error status.</summary>
    BG_ERROR_CONTEXT_REMOTE_FILE,
    /// <summary>The temporary file could not be written.</summary>
    BG_ERROR_CONTEXT_LOCAL_FILE,
}

public struct BG_JOB_PROGRESS
{
    /// <summary>The file's size, or 0 while the server has not told it.</summary>
    public ulong BytesTotal;
    public ulong BytesTransferred;
}

public enum BITS_JOB_PROPERTY_ID
{
    BITS_JOB_PROPERTY_ID_COST_FLAGS,
}

public struct BITS_JOB_PROPERTY_VALUE
{
    public uint Dword;
}
