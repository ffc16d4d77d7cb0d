using System;

namespace Ixdalin.Dalrenex.Helpers
{
  /// <summary>
  /// Base of the disposable classes: Dispose runs Dispose(true) once, and Disposed tells whether
  /// it has run.
  /// </summary>
  public abstract class BaseClass : IDisposable
  {
    #region Properties

    /// <summary>
    /// True once the object has been disposed.
    /// </summary>
    public bool Disposed { get; private set; }

    #endregion Properties

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion IDisposable Members

    #region Methods

    /// <summary>
    /// Overridden to release the derived class's resources; the override calls the base last.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      Disposed = true;
    }

    #endregion Methods
  }
}
