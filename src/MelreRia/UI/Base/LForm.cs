namespace MelreRia;

/// <summary>Base de toutes les fenêtres : traduction arabe des libellés et sens de lecture RTL.
/// Les fenêtres placent elles-mêmes leurs contrôles en RTL : seul le sens du texte est appliqué ici.</summary>
public class LForm : Form
{
    /// <summary>False pour une fenêtre qui garde le sens gauche → droite (ex. connexion).</summary>
    protected virtual bool Mirror => true;

    protected override void OnLoad(EventArgs e)
    {
        if (Lang.RTL && Mirror) RightToLeft = RightToLeft.Yes;
        Lang.Attach(this);
        base.OnLoad(e);
    }
}
