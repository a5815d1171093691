/*
 * Shows in the urn window how many urns are placed, how many more are allowed and what the next
 * one costs. The counts refresh when the window opens and then at most once a second from Update.
 * The panel is hidden when no urn is open or when LimitNumbers returns false.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome {
  // Счётчик урн в окне урны: сколько поставлено, сколько ещё можно и цена следующей.
  [Preserve]
  public class XUiC_NecroUrnLimit : XUiController {
    private XUiV_Label _placed;
    private XUiV_Label _available;
    private XUiV_Label _next;
    private float _nextRefresh;

    public override void Init() {
      base.Init();
      // A missing child label stays null and Refresh skips it.
      _placed = GetChildById("placed")?.ViewComponent as XUiV_Label;
      _available = GetChildById("available")?.ViewComponent as XUiV_Label;
      _next = GetChildById("next")?.ViewComponent as XUiV_Label;
    }

    public override void OnOpen() {
      base.OnOpen();
      _nextRefresh = 0f;
      Refresh();
    }

    public override void Update(float _dt) {
      base.Update(_dt);
      if (Time.time >= _nextRefresh) {
        Refresh();
      }
    }

    private void Refresh() {
      // The next refresh is scheduled one second ahead, before any early return.
      _nextRefresh = Time.time + 1f;
      TEFeatureCinerarium _urn = CinerariumContents.Urn;
      int _count = 0;
      int _allowed = 0;
      int _cost = 0;
      bool _visible = _urn != null
        && TEFeatureCinerarium.LimitNumbers(out _count, out _allowed, out _, out _cost);
      ViewComponent.IsVisible = _visible;
      if (!_visible) {
        return;
      }
      // Worker and prospector urns move the panel to column 2, at x = 2 * 75 + 12 = 162; other
      // urns sit at x = 87.
      int _col = _urn.IsWorker || _urn.IsProspector ? 2 : 1;
      ViewComponent.Position = new Vector2i(_col * 75 + 12, -49);
      if (_placed != null) {
        _placed.Text = string.Format(Localization.Get("necroCinerariumPlaced"), _count);
      }
      if (_available != null) {
        // Clamped at zero, so a count above the limit shows 0 rather than a negative number.
        _available.Text = string.Format(
          Localization.Get("necroCinerariumAvailable"), Mathf.Max(0, _allowed - _count));
      }
      if (_next != null) {
        _next.Text = string.Format(Localization.Get("necroCinerariumNext"), _cost);
      }
    }
  }
}
