/*
 * Holds IDisposable items in a stack and, when disposed, pops and disposes them in
 * last-pushed-first order. The Stack members redeclared here call ThrowIfDisposed first, so once
 * the flag is set they throw ObjectDisposedException. Calls made through a Stack<IDisposable>
 * reference reach the base members without that check. The finalizer only sets the flag and leaves
 * the items alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public sealed class DisposableStack : Stack<IDisposable>, IDisposable
{
    private bool disposed;

    public DisposableStack()
    {
        disposed = false;
    }

    ~DisposableStack()
    {
        Dispose(false);
    }

    protected void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(this.GetType().Name);
        }
    }

    private void Dispose(bool disposing)
    {
        lock (this)
        {
            if (!disposed)
            {
                if (disposing)
                    while (this.Count > 0)
                    {
                        // Pop still passes its disposed check here because the flag is set only
                        // after the loop ends.
                        IDisposable item = Pop();
                        // Null entries and entries equal to this stack are popped but not
                        // disposed.
                        if (item != null && !item.Equals(this))
                        {
                            item.Dispose();
                        }
                    }
            }
            disposed = true;
        }
    }

    public new int Count { get { ThrowIfDisposed(); return base.Count; } }

    public new void Clear() { ThrowIfDisposed(); base.Clear(); }

    public new bool Contains(IDisposable item) { ThrowIfDisposed(); return base.Contains(item); }

    public new void CopyTo(IDisposable[] array, int arrayIndex) { ThrowIfDisposed(); base.CopyTo(array, arrayIndex); }

    public new Enumerator GetEnumerator() { ThrowIfDisposed(); return base.GetEnumerator(); }

    public new IDisposable Peek() { ThrowIfDisposed(); return base.Peek(); }

    public new IDisposable Pop() { ThrowIfDisposed(); return base.Pop(); }

    public new void Push(IDisposable item) { ThrowIfDisposed(); base.Push(item); }

    public new IDisposable[] ToArray() { ThrowIfDisposed(); return base.ToArray(); }

    public new void TrimExcess() { ThrowIfDisposed(); base.TrimExcess(); }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
