/*
 * Lets a view report its stacking order, attempt a top-most cancel, and flag active text editing.
 */
using System.Runtime.CompilerServices;

#nullable disable
public interface IDesktopCancel
{
  int TopMostOrder();

  bool TryCancelTopMost();

  bool IsEditingText { get; }
}
