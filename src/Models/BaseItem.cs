/*
 * Base for observable, disposable wrapper items. The constructor calls the overridable
 * InitializeModel hook. NotifyPropertyChanged raises PropertyChanged with the calling member's
 * name. Dispose runs the overridable CleanUp hook once.
 */
using ERP.Domain.Interfaces;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jalvovik.WMS.Models
{
    public abstract class BaseItem : IDisposable, INotifyPropertyChanged, INotifyPropertyChangedExtension
    {
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        private bool _disposedValue;

        #endregion

        #region Constructors

        /// <summary>
        /// InitializeModel runs here, before any derived constructor body, so an override runs
        /// before the derived constructor has assigned anything.
        /// </summary>
        public BaseItem()
        {
            InitializeModel();
        }

        #endregion


        #region Public Methods
        
        public virtual void InitializeModel() { }

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        #endregion

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            // _disposedValue turns repeated Dispose calls into no-ops, so CleanUp runs at most
            // once.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    CleanUp();
                }
                _disposedValue = true;
            }
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public virtual void CleanUp()
        {
        }

        #endregion
    }
}
