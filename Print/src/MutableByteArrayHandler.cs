namespace Print;

/// <summary>
/// byte配列のstride順のdataを変更する。
/// </summary>
public delegate void MutableByteArrayHandler(ref byte[] buffer, int stride);
