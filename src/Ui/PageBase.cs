using System.Windows.Controls;

namespace Spindle.Ui;

/// <summary>One page of the window. The window calls Shown when the page comes into view and Update with every poll.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    public virtual void Shown() { }
    public virtual void Update(LiveData d) { }
}
