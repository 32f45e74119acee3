/*
 * Pages supply a navigation title; refresh completes immediately unless a page overrides it.
 */
using System.Threading.Tasks;

namespace JalveLia.ViewModels;

/// <summary>侧边栏页面基类。</summary>
public abstract class PageViewModel : ObservableObject
{
    public abstract string NavTitle { get; }
    public virtual Task RefreshAsync() => Task.CompletedTask;
}
