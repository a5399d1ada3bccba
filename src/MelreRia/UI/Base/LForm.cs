namespace MelreRia;

/// <summary>Base de toutes les fenêtres : traduction arabe des libellés et sens de lecture RTL.
/// En arabe, la fenêtre est miroitée (RightToLeftLayout) : ses contrôles directs passent de l'autre côté ;
/// les panneaux intérieurs, qui n'héritent pas du miroir, placent eux-mêmes leur contenu en RTL.</summary>
public class LForm : Form
{
    /// <summary>False pour une fenêtre qui garde le sens gauche → droite (ex. connexion).</summary>
    protected virtual bool Mirror => true;

    protected override void OnLoad(EventArgs e)
    {
        if (Lang.RTL && Mirror) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
        Lang.Attach(this);
        base.OnLoad(e);
    }
}
