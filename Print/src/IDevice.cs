/*
 * Declares column-sending reversal flags, device colour abilities, and a marker interface
 * requiring a static string Key.
 */
using System.Collections.Immutable;
using System.Windows;

namespace Print;

/// <summary>
/// Powers of two, so options combine: ReverseRows | ReverseColumns equals 5.
/// </summary>
[Flags]
public enum BlackWhiteColumnsSendingOption
{
    ReverseRows = 1, // RowsReversalなど
    ReverseRowBits = 2, // RowCellsReversalなど
    ReverseColumns = 4,
}

public enum ColorAbility
{
    BlackWhite,
    Grayscale,
    FullColor,
}

// 目的
// - データ構造がそれぞれ異なる
// - シリアライズしてプリントデータ（印刷用アプリケーションへの指示書）に含めた後にデシリアライズして使いたいので、不透明型にはしたくない
public interface IDeviceAdditionalInfo { static abstract string Key { get; } }
