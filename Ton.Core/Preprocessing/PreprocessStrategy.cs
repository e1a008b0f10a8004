namespace Ton.Core.Preprocessing;

/// <summary>First byte of a prepared block; None (0) is the "no transform" byte PreprocessPipeline.Reverse reads.</summary>
public enum PreprocessStrategy : byte
{
    None = 0
}
