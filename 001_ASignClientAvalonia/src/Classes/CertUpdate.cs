/*
 * Runs a certificate update on a smart card by alternating calls on the card object with calls to
 * a server. DoUpdate picks the flow by card type, and each flow threads one ok flag through a
 * fixed sequence. The sequence is an optional signing phase, then an optional encryption phase,
 * then a CAPIN phase that always follows, then a final completion call. Outputs pass between the
 * two sides in strict order: a card step produces data, the server answers it, and the next card
 * step consumes that answer. The first failure turns ok false, every later step is skipped, and
 * the method returns false.
 */
using ASignClientAvalonia.Classes.JSON;

namespace ASignClientAvalonia.Classes
{
    public class CertUpdate
    {
        /// <summary>
        /// One server object per instance, shared by CreateSession and every server call in both
        /// update flows.
        /// </summary>
        private ServerCommunication server = new ServerCommunication();

        public CertUpdate()
        {}

        private string Fn(string fn)
        {
            return "CertUpdate." + fn;
        }

        /// <summary>
        /// Only logs and forwards: the return value and resp come straight from the server call.
        /// </summary>
        public bool CreateSession(CreateSessionRequest req, out CreateSessionResponse resp)
        {
            SolviDor.Logging.MetaLogging.Instance().LogMessage("Create session");

            return server.CreateSession(req, out resp);
        }

        public bool UpdateAcosID(bool newEncCert, bool newSigCert)
        {
            return false;
        }

        /// <summary>
        /// The casts assume the runtime type matches cardType; a mismatch throws
        /// InvalidCastException. Any other card type returns false without touching the card or the
        /// server.
        /// </summary>
        public bool DoUpdate(Card card, bool newEncCert, bool newSigCert)
        {
            if (card.cardType == Card.CARD_TYPE.ACOSID)
            {
                AcosIdCard acosId = (AcosIdCard)card;
                return DoUpdateAcosId(acosId, newEncCert, newSigCert);
            }
            else if (card.cardType == Card.CARD_TYPE.Cardos53)
            {
                CardOsCard card53 = (CardOsCard)card;
                return DoUpdateCardOS(card53, newEncCert, newSigCert);
            }

            return false;
        }

        /// <summary>
        /// Asking for neither certificate returns false before the card is touched.
        /// </summary>
        private bool DoUpdateAcosId(AcosIdCard card, bool newEncCert, bool newSigCert)
        {
            if (!newEncCert && !newSigCert)
            {
                return false;
            }

            SolviDor.Logging.MetaLogging.Instance().LogMessage("CardStep0");

            bool ok;
            string efVersion, ccSigCert, ccSigCaCert, sigRndIcc;
            // CardStep0 runs for either choice. efVersion is reused later by AcosId0a and AcosId3,
            // and the signing chain and sigRndIcc feed AcosId0. If it fails, ok is false and every
            // later step is skipped.
            ok = card.CardStep0(out efVersion, out ccSigCert, out ccSigCaCert, out sigRndIcc);

            // These three values are shared by all phases and cleared between phases, so one
            // phase's answers never reach another phase's step.
            string authIfd = "";
            string authIcc = "";
            string macRequest = "";

            // Process signing certificate first.
            if (newSigCert)
            {
                // This is fetched before ok is checked, so it runs even when CardStep0 failed. A
                // value is fetched again for each of the three server exchanges that take one.
                string rndIfd = card.getRndIfd();
                if (ok)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId0");
                    // The server receives the card identity, CardStep0's outputs and rndIfd, and
                    // returns authIfd, which CardStep1 consumes.
                    if (!server.AcosId0(card.idIcc, efVersion, ccSigCert, ccSigCaCert, sigRndIcc, rndIfd, out authIfd))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId0 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId0");
                }

                if (ok)
                {
                    // The card answers authIfd with authIcc, and only that value is sent to
                    // AcosId1.
                    ok = card.CardStep1(authIfd, out authIcc);
                }

                if (ok)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId1");
                    // macRequest from the server is handed to CardStep2, which yields smPubKey for
                    // the next server call.
                    if (!server.AcosId1(authIcc, out macRequest))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId1 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId1");
                }

                string smPubKey = "";
                if (ok)
                {
                    ok = card.CardStep2(macRequest, out smPubKey);
                }

                string persDataCert = "";
                if (ok)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId2");
                    // persDataCert is written to the card by CardStep3, which ends the signing
                    // phase.
                    if (!server.AcosId2(smPubKey, out persDataCert))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId2 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId2");
                }

                if (ok)
                {
                    ok = card.CardStep3(persDataCert);
                }
            }
            
            // Process encryption certificate second.
            if (newEncCert)
            {
                // Cleared so the encryption exchange cannot pick up signing-phase answers.
                authIfd = authIcc = "";

                // If not updating signature cert, send the client cert chain to the server.
                if (ok && !newSigCert)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId0a");
                    // When the signing phase is skipped, AcosId0 never ran. This call then gives
                    // the server idIcc and efVersion before AcosId3.
                    if (!server.AcosId0a(card.idIcc, efVersion))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId0a failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId0a");
                }
                
                string ccEncCert = "", ccEncCaCert = "";
                string encRndIcc = "";

                if (ok)
                {
                    // This mirrors CardStep0 for the encryption key: it reads that certificate
                    // chain and a card challenge.
                    ok = card.CardStep4(out ccEncCert, out ccEncCaCert, out encRndIcc);
                }

                if (ok)
                {
                    string rndIfd = card.getRndIfd();
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId3");
                    // It has the same shape as AcosId0, but with encryption-side inputs. The
                    // authIfd it returns goes to CardStep5.
                    if (!server.AcosId3(card.idIcc, efVersion, ccEncCert, ccEncCaCert, encRndIcc, rndIfd, out authIfd))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId3 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId3");
                }
                
                if (ok)
                {
                    ok = card.CardStep5(authIfd, out authIcc);
                }

                string persDataCert = "", persDataKey = "";
                
                if (ok)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId4");
                    // Unlike the signing phase, the server returns both certificate and key data,
                    // and CardStep6 writes the two together.
                    if (!server.AcosId4(authIcc, out persDataCert, out persDataKey))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId4 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId4");
                }

                if (ok)
                {
                    ok = card.CardStep6(persDataCert, persDataKey);
                }
            }

            string capinRndIcc = "";
            // Cleared because the CAPIN phase reuses the same three variables; the phase runs
            // whichever certificates were chosen.
            authIcc = macRequest = authIfd = "";

            // Get CAPIN from card.
            if (ok)
            {
                // CardStep7 supplies capinRndIcc, the challenge for the CAPIN exchange.
                ok = card.CardStep7(out capinRndIcc);
            }
            
            if (ok)
            {
                string rndIfd = card.getRndIfd();
                SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId5");
                // This follows the same challenge-response chain as the other phases: authIfd to
                // CardStep8, authIcc to AcosId6, and macRequest to CardStep9.
                if (!server.AcosId5(card.idIcc, capinRndIcc, rndIfd, out authIfd))
                {
                    SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId5 failed");
                    ok = false;
                }
                SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId5");
            }
            
            if (ok)
            {
                ok = card.CardStep8(authIfd, out authIcc);
            }
                
            if (ok)
            {
                SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId6");
                if (!server.AcosId6(authIcc, out macRequest))
                {
                    SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId6 failed");
                    ok = false;
                }
                SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId6");
            }
            
            if (ok)
            {
                ok = card.CardStep9(macRequest);
            }

            if (ok)
            {
                SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId7");
                // Takes no data and is reached only when every card and server step so far
                // succeeded.
                if (!server.AcosId7())
                {
                    SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateAcosId7 failed");
                    ok = false;
                }
                SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId7");
            }

            // Update done.
            if (ok)
            {
                SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateAcosId8");
                // Its outcome does not change ok, so the return value depends only on the steps
                // before it.
                server.CertUpdateDone();
                SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateAcosId8");
            }

            // True only if every step reached succeeded. Card steps completed before a failure are
            // not undone here.
            return ok;
        }

        /// <summary>
        /// Mirrors DoUpdateAcosId step for step, using the Cardos server calls instead of the
        /// AcosId ones. Keep both sequences in the same order when changing either.
        /// </summary>
        private bool DoUpdateCardOS(CardOsCard card, bool newEncCert, bool newSigCert)
        {
            if (!newEncCert && !newSigCert)
            {
                return false;
            }

            SolviDor.Logging.MetaLogging.Instance().LogMessage("CardStep0");

            bool ok;
            string efVersion, ccSigCert, ccSigCaCert, sigRndIcc;
            // As in the AcosId flow, CardStep0 always runs, and its efVersion is reused by
            // Cardos0a and Cardos3.
            ok = card.CardStep0(out efVersion, out ccSigCert, out ccSigCaCert, out sigRndIcc);

            string authIfd = "";
            string authIcc = "";
            string macRequest = "";

            // Process signing certificate first.
            if (newSigCert)
            {
                string rndIfd = card.getRndIfd();
                if (ok)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos0");
                    // authIfd from this call feeds CardStep1, whose authIcc goes to Cardos1.
                    if (!server.Cardos0(card.idIcc, efVersion, ccSigCert, ccSigCaCert, sigRndIcc, rndIfd, out authIfd))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos0 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos0");
                }

                if (ok)
                {
                    ok = card.CardStep1(authIfd, out authIcc);
                }

                if (ok)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos1");
                    if (!server.Cardos1(authIcc, out macRequest))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos1 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos1");
                }

                string smPubKey = "";
                if (ok)
                {
                    ok = card.CardStep2(macRequest, out smPubKey);
                }

                string persDataCert = "";
                if (ok)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos2");
                    if (!server.Cardos2(smPubKey, out persDataCert))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos2 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos2");
                }

                if (ok)
                {
                    ok = card.CardStep3(persDataCert);
                }
            }
            
            // Process encryption certificate second.
            if (newEncCert)
            {
                authIfd = authIcc = "";

                // If not updating signature cert, send the client cert chain to the server.
                if (ok && !newSigCert)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos0a");
                    // Supplies idIcc and efVersion to the server only when Cardos0 was skipped.
                    if (!server.Cardos0a(card.idIcc, efVersion))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos0a failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos0a");
                }
                
                string ccEncCert = "", ccEncCaCert = "";
                string encRndIcc = "";

                if (ok)
                {
                    ok = card.CardStep4(out ccEncCert, out ccEncCaCert, out encRndIcc);
                }

                if (ok)
                {
                    string rndIfd = card.getRndIfd();
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos3");
                    if (!server.Cardos3(card.idIcc, efVersion, ccEncCert, ccEncCaCert, encRndIcc, rndIfd, out authIfd))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos3 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos3");
                }
                
                if (ok)
                {
                    ok = card.CardStep5(authIfd, out authIcc);
                }

                string persDataCert = "", persDataKey = "";
                
                if (ok)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos4");
                    // Returns certificate and key data that CardStep6 writes together.
                    if (!server.Cardos4(authIcc, out persDataCert, out persDataKey))
                    {
                        SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos4 failed");
                        ok = false;
                    }
                    SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos4");
                }

                if (ok)
                {
                    ok = card.CardStep6(persDataCert, persDataKey);
                }
            }

            string capinRndIcc = "";
            authIcc = macRequest = authIfd = "";

            // Get CAPIN from card.
            if (ok)
            {
                ok = card.CardStep7(out capinRndIcc);
            }
            
            if (ok)
            {
                string rndIfd = card.getRndIfd();
                SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos5");
                // Starts the CAPIN challenge-response, which runs after either or both certificate
                // phases.
                if (!server.Cardos5(card.idIcc, capinRndIcc, rndIfd, out authIfd))
                {
                    SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos5 failed");
                    ok = false;
                }
                SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos5");
            }
            
            if (ok)
            {
                ok = card.CardStep8(authIfd, out authIcc);
            }
                
            if (ok)
            {
                SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos6");
                if (!server.Cardos6(authIcc, out macRequest))
                {
                    SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos6 failed");
                    ok = false;
                }
                SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos6");
            }
            
            if (ok)
            {
                ok = card.CardStep9(macRequest);
            }

            if (ok)
            {
                SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos7");
                if (!server.Cardos7())
                {
                    SolviDor.Logging.MetaLogging.Instance().LogError("CertUpdateCardos7 failed");
                    ok = false;
                }
                SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos7");
            }

            // Update done.
            if (ok)
            {
                SolviDor.Logging.MetaLogging.Instance().LogMessage("Begin server CertUpdateCardos8");
                // Reached only when all earlier steps succeeded; it does not affect the returned
                // ok.
                server.CertUpdateDone();
                SolviDor.Logging.MetaLogging.Instance().LogMessage("End server CertUpdateCardos8");
            }

            return ok;
        }
    }
}
