using System.Text.Json;
using System.Security.Cryptography;

namespace MelreRia
{
    public enum LicState { Activated, Trial, Expired, Tampered }

    /// <summary>
    /// Session partagee entre les fenetres.
    /// </summary>
    public static class Session
    {
        public static Utilisateur User;
    }
}
