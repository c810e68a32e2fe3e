/*
 * Base for content view models that adds a CustomActions control, built on first read and then
 * reused; subclasses may override it, and the timer interval passes straight to the base.
 */
using Jalvovik.WMS.UserControls.Sections;
using System.Windows.Controls;

namespace Jalvovik.WMS.ViewModel
{
    public class BaseContentViewModel : BaseViewModel
    {
        private UserControl _customActions;
        public virtual UserControl CustomActions
        {
            get
            {
                if (_customActions == null)
                {
                    _customActions = new CustomActions();
                }
                return _customActions;
            }
        }
        public BaseContentViewModel(int validationTimerInterval = 2) : base(validationTimerInterval)
        {
        }
    }
}
