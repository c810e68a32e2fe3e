/*
 * Options for when focusing selects all text; each value is set explicitly.
 */
namespace Jalvovik.WMS.UserControls.Styles.Components
{
    public enum SelectAllMode
    {
        OnFirstFocusThenLeaveOff = 0,
        OnFirstFocusThenNever = 1,
        OnEveryFocus = 2,
        Never = 4
    }
}
