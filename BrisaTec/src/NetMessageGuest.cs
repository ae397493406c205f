/*
 * Two small payload pairs: an account id with a name, and a title with text that compare equal
 * only when both strings match ordinally.
 */
using BrisaTec;
using BrisaTec.Ccg;
using System.Collections.Concurrent;
using BrisaTec.Util;


namespace BrisaTec
{
    public struct NameIdPair
    {
        public DBID AccountId;
        public string Name;
        public NameIdPair(DBID accountId, string name)
        {
            AccountId = accountId;
            Name = name;
        }
    }

    public struct TitleTextPair
    {
        public string Title;
        public string Text;
        public TitleTextPair(string title, string text)
        {
            Title = title; Text = text;
        }

        public static bool operator ==(TitleTextPair a, TitleTextPair b)
        {
            return a.Title == b.Title && a.Text == b.Text;
        }

        public static bool operator !=(TitleTextPair a, TitleTextPair b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is TitleTextPair && this == (TitleTextPair)obj;
        }

        public override int GetHashCode()
        {
            // XOR is symmetric, so swapping Title and Text gives the same hash, while equal pairs
            // always hash alike.
            return Title.GetHashCode() ^ Text.GetHashCode();
        }
    }
}
