/*
 * Side panel that shows one page of panes for the window's current document (the panes inherit
 * its DataContext). A page descriptor names a page and lists the panes that scroll, framed by
 * scroll borders, and the panes fixed below them. The first page is the root; PushPage shows
 * another page with a back button to the previous one. When the page descriptors are replaced
 * (on every change of device) the panes are made again and pages that no longer exist are left.
 * CurrentPageIdentifier tells which page is shown. A pane descriptor makes its pane by passing
 * itself to the pane's constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DocumentKit.Inspector;

public enum ScrollBorderPosition
{
    Top,
    Bottom,
}

public interface IInspectorPaneDescriptor
{
    InspectorPane MakePane();
}

public class InspectorPaneDescriptor<TPane> : IInspectorPaneDescriptor where TPane : InspectorPane
{
    public InspectorPane MakePane() => (InspectorPane)Activator.CreateInstance(typeof(TPane), (IInspectorPaneDescriptor)this)!;
}

public struct InspectorPageDescriptor
{
    public string Identifier { get; set; }
    public string Title { get; set; }
    public IInspectorPaneDescriptor[] ScrollablePaneDescriptors { get; set; }
    public IInspectorPaneDescriptor[] BottomPaneDescriptors { get; set; }
}

public class InspectorPane : UserControl
{
    public IInspectorPaneDescriptor PaneDescriptor { get; }

    public InspectorPane(IInspectorPaneDescriptor paneDescriptor)
    {
        PaneDescriptor = paneDescriptor;
    }
}

public class Inspector : UserControl
{
    public static readonly DependencyProperty PageDescriptorsProperty = DependencyProperty.Register(nameof(PageDescriptors), typeof(InspectorPageDescriptor[]), typeof(Inspector), new PropertyMetadata(new InspectorPageDescriptor[0], (sender, e) => ((Inspector)sender).ShowPage()));
    public InspectorPageDescriptor[] PageDescriptors { get => (InspectorPageDescriptor[])GetValue(PageDescriptorsProperty); set => SetValue(PageDescriptorsProperty, value); }

    public static readonly DependencyProperty CurrentPageIdentifierProperty = DependencyProperty.Register(nameof(CurrentPageIdentifier), typeof(string), typeof(Inspector));
    public string? CurrentPageIdentifier { get => (string?)GetValue(CurrentPageIdentifierProperty); private set => SetValue(CurrentPageIdentifierProperty, value); }

    /// <summary>
    /// Identifiers of the pages shown, the root first and the current page last.
    /// </summary>
    readonly List<string> PageIdentifierStack = new();
    readonly Button BackButton = new() { Content = "‹", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 0) };
    readonly TextBlock TitleTextBlock = new() { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel ScrollablePanesPanel = new();
    readonly StackPanel BottomPanesPanel = new();

    /// <summary>
    /// The width is fixed: placed in an Auto column the panel would otherwise be measured with
    /// infinite width, which ScrollBorder cannot take.
    /// </summary>
    public Inspector()
    {
        Width = 280;
        BackButton.Click += (sender, e) => PopPage();
        var header = new DockPanel { Margin = new Thickness(8, 4, 8, 4) };
        DockPanel.SetDock(BackButton, Dock.Left);
        header.Children.Add(BackButton);
        header.Children.Add(TitleTextBlock);
        var root = new DockPanel();
        foreach (var (element, dock) in new (UIElement, Dock)[] {
            (header, Dock.Top),
            (new ScrollBorder { Position = ScrollBorderPosition.Top }, Dock.Top),
            (BottomPanesPanel, Dock.Bottom),
            (new ScrollBorder { Position = ScrollBorderPosition.Bottom }, Dock.Bottom),
        })
        {
            DockPanel.SetDock(element, dock);
            root.Children.Add(element);
        }
        root.Children.Add(new ScrollViewer
        {
            Content = ScrollablePanesPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        Content = root;
        ShowPage();
    }

    public void PushPage(string identifier)
    {
        if (identifier != CurrentPageIdentifier && PageDescriptors.Any(page => page.Identifier == identifier))
        {
            PageIdentifierStack.Add(identifier);
            ShowPage();
        }
    }

    public void PopPage()
    {
        if (PageIdentifierStack.Count > 1)
        {
            PageIdentifierStack.RemoveAt(PageIdentifierStack.Count - 1);
            ShowPage();
        }
    }

    void ShowPage()
    {
        var pages = PageDescriptors ?? new InspectorPageDescriptor[0];
        PageIdentifierStack.RemoveAll(identifier => !pages.Any(page => page.Identifier == identifier));
        if (PageIdentifierStack.Count == 0 && pages.Length > 0)
        {
            PageIdentifierStack.Add(pages[0].Identifier);
        }
        ScrollablePanesPanel.Children.Clear();
        BottomPanesPanel.Children.Clear();
        if (PageIdentifierStack.Count == 0)
        {
            BackButton.Visibility = Visibility.Collapsed;
            TitleTextBlock.Text = "";
            CurrentPageIdentifier = null;
            return;
        }
        var currentPage = pages.First(page => page.Identifier == PageIdentifierStack.Last());
        BackButton.Visibility = PageIdentifierStack.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        TitleTextBlock.Text = currentPage.Title;
        foreach (var paneDescriptor in currentPage.ScrollablePaneDescriptors ?? new IInspectorPaneDescriptor[0])
        {
            ScrollablePanesPanel.Children.Add(paneDescriptor.MakePane());
        }
        foreach (var paneDescriptor in currentPage.BottomPaneDescriptors ?? new IInspectorPaneDescriptor[0])
        {
            BottomPanesPanel.Children.Add(paneDescriptor.MakePane());
        }
        CurrentPageIdentifier = currentPage.Identifier;
    }
}
