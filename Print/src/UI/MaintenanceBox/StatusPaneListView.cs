/*
 * Measures a list view so that its height becomes at most 200 whenever it asks for less than the
 * height offered.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Print.UI.MaintenanceBox;

/// <summary>
/// <see cref="ListView"/> に、以下を加える。
/// <list type="number">
/// <item>希望する高さが制約より小さい場合、高さを 200 と制約の高さの小さい方にする。</item>
/// </list>
/// </summary>
public class StatusPaneListView : ListView
{
    protected override Size MeasureOverride(Size constraint)
    {
        var desired = base.MeasureOverride(constraint);
        // With constraint 500 and desired 80 or 300, the height becomes 200; with constraint 150,
        // it becomes 150; an infinite constraint gives 200.
        if (desired.Height < constraint.Height)
            desired.Height = Math.Min(200, constraint.Height);

        return desired;
    }
}
