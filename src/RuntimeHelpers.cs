namespace System.Runtime.CompilerServices;

/// <summary>
/// The compiler calls GetSubArray for a range of an array (bytes[..length]); net48 lacks it.
/// </summary>
internal static class RuntimeHelpers
{
    internal static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length)=range.GetOffsetAndLength(array.Length);
        var result=new T[length]; Array.Copy(array, offset, result, 0, length); return result;
    }
}
