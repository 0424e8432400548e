using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// 스택 화면 한 칸 — 제목, 목록 화면(`List`), 그리고 선택적인 상세/편집 화면(`Card`).
/// 화면 참조 자체만 가진다 — 무엇을 그릴지 결정하는 로직은 이 객체 밖이다.
/// </summary>
internal sealed record PmDeskPage(string Title, Control List, Control? Card = null);
/// <summary>
/// 넓을 때 좌 목록 400 + 구분선 + 우 상세, 좁으면(760 미만) 목록 · 구분선 · 상세를
/// 위아래로 쌓는 2-칸 그리드. 화면 칸(`PmDeskPage`)을 스택으로 쌓고 뒤로 되돌린다.
/// </summary>
internal sealed class PmTwoPane : UserControl
{
    private readonly Grid _grid;
    private readonly ScrollViewer _listScroll;
    private readonly ScrollViewer _cardScroll;
    private readonly Border _divider;
    private readonly List<PmDeskPage> _stack;
    private bool _stacked;

    public PmTwoPane()
    {
        _grid = new IdGrid();
        _listScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _cardScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _divider = new Border { Width = 1 };
        _stack = new List<PmDeskPage>();
        _divider.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Border.Brush");
        _listScroll.TestId("pm_pane_list");
        _cardScroll.TestId("pm_pane_card");
        _grid.Children.Add(_listScroll);
        _grid.Children.Add(_divider);
        _grid.Children.Add(_cardScroll);
        Content = _grid.TestId(PhoneUiElements.Id(PhoneUiElement.PmUiLayoutCard));
        Arrange(false);
        // Only crossing the 760 threshold rebuilds the grid, because Arrange returns early when
        // the mode is unchanged.
        SizeChanged += (_, e) => Arrange(e.NewSize.Width < 760);
    }

    /// <summary>좁은 폭이라 위아래로 쌓아 그렸는지 묻는다.</summary>
    public bool Stacked => _stacked;

    /// <summary>지금 스택에 쌓인 화면 칸 수.</summary>
    public int Depth => _stack.Count;

    public event Action<string>? TitleChanged;
    public event Action<PmDeskPage>? Popped;

    /// <summary>마지막 화면 칸 — 스택이 비었으면 null.</summary>
    public PmDeskPage? Top => _stack.Count > 0 ? _stack[^1] : null;

    /// <summary>목록에서 처음 여는 상세/편집 칸 — 스택 기저 칸.</summary>
    public void Reset(PmDeskPage root)
    {
        _stack.Clear();
        _stack.Add(root);
        Show();
    }

    /// <summary>한 단계 더 들어가 여는 칸을 쌓는다. 뒤로가 이전 칸을 되돌린다.</summary>
    public void Push(PmDeskPage page)
    {
        _stack.Add(page);
        Show();
    }

    /// <summary>맨 위 칸의 상세/편집 화면만 갈아 끼운다 — 제목과 목록은 그대로 둔다.</summary>
    public void ShowCard(Control? card)
    {
        if (_stack.Count == 0) return;
        _stack[^1] = _stack[^1] with { Card = card };
        Show();
    }

    /// <summary>스택의 한 단계 뒤로 — 기저 칸만 남았으면 false.</summary>
    public bool Back()
    {
        // The base page from Reset is never popped.
        if (_stack.Count <= 1) return false;
        var popped = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        Show();
        // This is raised after the previous page is already shown, so handlers see the new top.
        Popped?.Invoke(popped);
        return true;
    }
    /// <summary>
    /// Callers must have a page on the stack: Reset and Push add one, and ShowCard and Back only
    /// call this when one remains.
    /// </summary>
    private void Show()
    {
        var p = _stack[^1];
        bool newList = !ReferenceEquals(_listScroll.Content, p.List);
        _listScroll.Content = p.List;
        _cardScroll.Content = p.Card;
        // 좁은 폭에서 상세 칸이 없으면 목록 칸이 전체를 차지한다.
        bool empty = p.Card is null && _stacked;
        _cardScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        _divider.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (_stacked)
        {
            // Row 2 exists only in stacked mode. In wide mode RowDefinitions is empty, so this
            // index must stay inside the _stacked check.
            _grid.RowDefinitions[2].Height = empty ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        }
        if (newList) _listScroll.ScrollToTop();
        _cardScroll.ScrollToTop();
        _grid.A11yName(p.Title);
        // This fires on every Show, including card swaps and layout switches, even when the title
        // is unchanged.
        TitleChanged?.Invoke(p.Title);
    }

    private void Arrange(bool stacked)
    {
        // The definition count check lets the constructor's first call through even though
        // _stacked already starts false. Without it the grid would get no rows or columns at all.
        if (_stacked == stacked && _grid.ColumnDefinitions.Count + _grid.RowDefinitions.Count > 0) return;
        _stacked = stacked;
        _grid.ColumnDefinitions.Clear();
        _grid.RowDefinitions.Clear();
        if (stacked)
        {
            // 좁은 폭 — 목록 · 구분선 · 상세를 위아래로 쌓는다.
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Place(_listScroll, 0, 0);
            Place(_divider, 1, 0);
            Place(_cardScroll, 2, 0);
            // A NaN width lets the divider stretch across the row, and a height of 1 makes it a
            // horizontal line.
            _divider.Width = double.NaN;
            _divider.Height = 1;
        }
        else
        {
            // 넓은 폭 — 목록 400 + 상세.
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Place(_listScroll, 0, 0);
            Place(_divider, 0, 1);
            Place(_cardScroll, 0, 2);
            _divider.Height = double.NaN;
            _divider.Width = 1;
        }
        // Visibility and the card row height depend on _stacked, so they are reapplied after every
        // switch. Show reads _stack[^1] and needs at least one page.
        if (_stack.Count > 0) Show();
    }

    private static void Place(Control e, int row, int col)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
    }
}
