/*
 * A three-state boolean whose default value is Unknown, because the first enum member has the
 * value zero. It converts implicitly from bool and explicitly to bool, and defines operator true
 * and operator false so it can be used directly in conditions.
 */
using System;
using System.Reflection.Emit;

namespace SolviDor
{
    public struct TriBool : IEquatable<TriBool>
    {
        private enum TriboolState
        {
            Unknown,
            True,
            False
        }

        public static TriBool True
        {
            get { return new TriBool(true); }
        }

        public static TriBool False
        {
            get { return new TriBool(false); }
        }

        public static TriBool Unknown
        {
            get { return new TriBool(); }
        }

        private readonly TriboolState state;

        public TriBool(bool state)
        {
            this.state = state ? TriboolState.True : TriboolState.False;
        }

        /// <summary>
        /// For Unknown neither operator returns true, so an if statement on an Unknown value takes
        /// the else branch.
        /// </summary>
        public static bool operator true(TriBool value)
        {
            return value.state == TriboolState.True;
        }

        public static bool operator false(TriBool value)
        {
            return value.state == TriboolState.False;
        }

        public static bool operator ==(TriBool x, TriBool y)
        {
            return x.state == y.state;
        }

        /// <summary>
        /// Gives the same result as !(x == y) for every pair of states, including Unknown against
        /// Unknown, which counts as equal.
        /// </summary>
        public static bool operator !=(TriBool x, TriBool y)
        {
            if (x.state == TriboolState.Unknown)
                return y.state != TriboolState.Unknown;
            if (y.state == TriboolState.Unknown)
                return true;

            return x.state != y.state;
        }

        public override string ToString()
        {
            return state.ToString();
        }

        public override bool Equals(Object obj)
        {
            if (obj == null || (!(obj is TriBool)))
                return false;

            return Equals((TriBool)obj);
        }

        public bool Equals(TriBool value)
        {
            return value == this;
        }

        public override int GetHashCode()
        {
            return state.GetHashCode();
        }

        public static implicit operator TriBool(bool value)
        {
            return new TriBool(value);
        }

        /// <summary>
        /// Unknown throws InvalidCastException, so callers must check for Unknown before casting.
        /// </summary>
        public static explicit operator bool(TriBool value)
        {
            switch (value.state)
            {
                case TriboolState.True:
                    return true;
                case TriboolState.False:
                    return false;
                case TriboolState.Unknown:
                default:
                    throw new InvalidCastException();
            }
        }
    }
}
