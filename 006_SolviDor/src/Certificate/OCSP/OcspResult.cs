/*
 * Holds the outcome of an OCSP check: status, revocation time and reason, the certificates the
 * responder sent, and when the response was produced. New instances start as unknown, with reason
 * -1 and time DateTime.MinValue. The two factory methods change only the status. Equals and the ==
 * and != operators compare status, reason and time only, ignoring Certificates and ProducedAt.
 */
using System;
using System.Collections.Generic;

using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;

namespace SolviDor.Certificate.OCSP
{
    public class OcspResult
    {
        public OcspResult()
        {
            RevokeReason = -1;
            RevokeTime = DateTime.MinValue;
            Status = OcspCertStatus.unknown;
        }

        public static OcspResult CreateOkResult()
        {
            OcspResult res = new OcspResult();
            res.Status = OcspCertStatus.ok;
            return res;
        }

        /// <summary>
        /// Gives the same state as the plain constructor, since unknown is already its default
        /// status.
        /// </summary>
        public static OcspResult CreateOkUnknown()
        {
            OcspResult res = new OcspResult();
            res.Status = OcspCertStatus.unknown;
            return res;
        }

        public OcspCertStatus Status { get; set; }
        public DateTime RevokeTime { get; set; }
        public int RevokeReason { get; set; }
        public List<X509Certificate> Certificates { get; set; }
        public DateTime ProducedAt { get; set; }
        
        public override bool Equals(object obj)
        {
            if (null == obj)
            {
                return false;
            }

            OcspResult o = obj as OcspResult;
            if (null == o)
            {
                return false;
            }

            // Because o is typed OcspResult, overload resolution picks the typed Equals below
            // rather than calling this method again.
            return Equals(o);
        }

        public bool Equals(OcspResult p)
        {
            // If parameter is null, return false.
            if (Object.ReferenceEquals(p, null))
            {
                return false;
            }
            
            // Equals fields.
            if (p.RevokeReason == RevokeReason &&
                p.RevokeTime == RevokeTime &&
                p.Status == Status)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// XOR of reason and status, leaving out RevokeTime. This stays consistent with Equals,
        /// because equal objects always share reason and status.
        /// </summary>
        public override int GetHashCode()
        {
            return RevokeReason.GetHashCode() ^ Status.GetHashCode();
        }

        /// <summary>
        /// ReferenceEquals covers both the both-null case and the same-instance case. The casts to
        /// object keep the null tests from calling this operator again.
        /// </summary>
        public static bool operator ==(OcspResult a, OcspResult b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Return true if the fields match:
            return a.Equals(b);
        }

        public static bool operator !=(OcspResult a, OcspResult b)
        {
            return !(a == b);
        }
    } 
}
