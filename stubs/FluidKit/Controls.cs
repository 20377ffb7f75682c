// Stand-in for the FluidKit package, which NuGet does not serve here: a presenter that shows one
// of its children at a time and the transition that carries the direction. No animation.
using System.Windows;
using System.Windows.Controls;

namespace FluidKit.Controls
{
    public enum Direction
    {
        LeftToRight,
        RightToLeft,
        TopToBottom,
        BottomToTop
    }

    public class Transition
    {
    }

    public class SlideTransition : Transition
    {
        public Direction Direction { get; set; }
    }

    /// <summary>
    /// Stacks its children like a Grid and shows only one: at first the last child.
    /// </summary>
    public class TransitionPresenter : Grid
    {
        public Transition Transition { get; set; }

        public TransitionPresenter()
        {
            Loaded += (sender, args) =>
            {
                for (var i = 0; i < Children.Count; i++)
                    Children[i].Visibility = i == Children.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        public void ApplyTransition(string from, string to)
        {
            foreach (UIElement child in Children)
            {
                var name = (child as FrameworkElement)?.Name;
                if (name == from)
                    child.Visibility = Visibility.Collapsed;
                else if (name == to)
                    child.Visibility = Visibility.Visible;
            }
        }
    }
}
