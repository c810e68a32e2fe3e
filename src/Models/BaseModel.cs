/*
 * Base for observable, disposable models that wrap an entity of type EntityClass. The entity
 * constructor stores the entity and then calls the InitializeModel hook. NotifyPropertyChanged
 * raises PropertyChanged for the calling member, and Dispose calls the CleanUp hook once.
 */
using ERP.Database;
using ERP.Domain.Interfaces;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jalvovik.WMS.Models
{
    public abstract class BaseModel<EntityClass> : IDisposable, INotifyPropertyChanged, INotifyPropertyChangedExtension where EntityClass: BaseEntity
    {
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        private bool _disposedValue;

        #endregion

        #region Properties

        public EntityClass Entity { get; set; }
        
        #endregion

        #region Constructors

        /// <summary>
        /// The parameterless constructor leaves Entity null and does not call InitializeModel.
        /// </summary>
        public BaseModel()
        {

        }
        
        public BaseModel(EntityClass entity)
        {
            // Entity is assigned first so an InitializeModel override can read it.
            Entity = entity;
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
            // Once _disposedValue is set, further Dispose calls skip CleanUp.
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
