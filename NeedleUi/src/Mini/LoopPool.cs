using Microsoft.UI.Dispatching;

namespace Needle.Ui.Mini;

// The loops' players, lent to the panels that show a loop and handed back
// when the panel stops showing it.
sealed class LoopPool
{
    readonly DispatcherQueue vb;
    readonly string vc;
    readonly System.Collections.Generic.List<LoopPlayer> all;
    readonly System.Collections.Generic.List<LoopPlayer> free;
    // Whether the pool is held: new players are held too.
    bool held;

    public LoopPool(DispatcherQueue ui, string who)
    {
        vb = ui;
        vc = who;
        all = new();
        free = new();
    }

    // A free player that already made its media player is preferred; then the
    // last one handed back; only then is a new one made.
    public LoopPlayer Take()
    {
        // A player that already made its media player skips the cost of making another; otherwise
        // the most recently returned one is taken.
        int made = free.FindIndex(p => p.Made);
        if (made < 0)
        {
            made = free.Count - 1;
        }
        if (made >= 0)
        {
            LoopPlayer reused = free[made];
            free.RemoveAt(made);
            return reused;
        }
        LoopPlayer standing = new LoopPlayer(vb, vc);
        if (held)
        {
            // A player made after Hold is held at once, so it never builds a media player.
            standing.Hold();
        }
        all.Add(standing);
        return standing;
    }

    // Stops the player and puts it back among the free ones.
    public void GiveBack(LoopPlayer player)
    {
        player.Stop();
        // Giving back the same player twice leaves a single entry, so Take never lends it out
        // twice.
        if (!free.Contains(player))
        {
            free.Add(player);
        }
    }

    public void Hold()
    {
        held = true;
        foreach (LoopPlayer loop in all)
        {
            loop.Hold();
        }
    }

    public void LetGo()
    {
        // Every player ever made is let go, lent or free; the lists keep them, so a later Take can
        // still hand one out.
        foreach (LoopPlayer loop in all)
        {
            loop.LetGo();
        }
    }
}
