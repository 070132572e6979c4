using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Sah.Online
{
    // An account: its name, the protected password and the hashes of its
    // sign-in sessions. The password itself is never kept.
    public sealed class Account
    {
        /// <summary>
        /// The count is written into every secret. Raising it affects only new secrets; old ones
        /// still verify with the count they were made with.
        /// </summary>
        private const int Iterations = 200_000;
        private const int MaxSessions = 5;
        private const int MaxTries = 10;
        private const int WaitMinutes = 15;

        public string Id;
        public string Name;
        public string Secret;
        /// <summary>
        /// NewSession keeps at most MaxSessions entries, dropping from the front.
        /// </summary>
        public List<string> Sessions = new();   // hashes of the sessions, oldest first
        private int tries;
        private DateTime firstTry;

        /// <summary>
        /// Both the length and the characters are checked. char.IsLetterOrDigit also accepts
        /// non-Latin letters such as ă or ș.
        /// </summary>
        public static bool ValidName(string name)
            => name.Length is >= 3 and <= 14 && name.All(c => char.IsLetterOrDigit(c) || c == '_');

        public static bool ValidPassword(string password)
            => password.Length is >= 8 and <= 64;

        // What is stored is never the password. PBKDF2 with its own salt: the database
        // of a game like this is the part that ends up leaked and sold.
        public static string Protect(string password)
        {
            var salt = new byte[16];
            RandomNumberGenerator.Fill(salt);
            var key = Derive(password, salt, Iterations);
            // The stored format is "iterations:salt:key" in Base64, for example
            // "200000:<salt>:<key>", which Matches splits on ':'.
            return $"{Iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(key)}";
        }

        public static bool Matches(string password, string secret)
        {
            var parts = secret.Split(':');
            var key = Derive(password, Convert.FromBase64String(parts[1]), int.Parse(parts[0]));
            // The comparison takes the same time wherever the bytes first differ, so timing does
            // not reveal how much of the key matched.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[2]), key);
        }

        private static byte[] Derive(string password, byte[] salt, int iterations)
        {
            using var derive = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
            return derive.GetBytes(32);
        }

        // Only the hash of a session is kept, so a copy of the list cannot be
        // used to sign in.
        public static string Hide(string session)
        {
            using var hash = SHA256.Create();
            return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(session)));
        }

        // Each sign-in adds a session; past the limit the oldest one is dropped.
        public string NewSession()
        {
            var bytes = new byte[32];
            RandomNumberGenerator.Fill(bytes);
            var session = Convert.ToBase64String(bytes);
            Sessions.Add(Hide(session));
            // A sixth sign-in removes the oldest hash, ending that session while the newer five
            // stay valid.
            if (Sessions.Count > MaxSessions) Sessions.RemoveAt(0);
            return session;
        }

        // At most a fixed number of tries within each waiting window.
        public bool Try()
        {
            // firstTry starts at DateTime.MinValue, so the first call always opens a new window.
            // The window starts at the first try and is not extended by later ones.
            if ((DateTime.UtcNow - firstTry).TotalMinutes > WaitMinutes)
            {
                firstTry = DateTime.UtcNow;
                tries = 0;
            }

            // The try is counted before the check. The 11th try within the window fails, and so
            // does every later one until the window has passed.
            return ++tries <= MaxTries;
        }

        /// <summary>
        /// Only the counter resets here. The window keeps its start time until it expires.
        /// </summary>
        public void SignedIn() => tries = 0;
    }
}
