namespace Needle.Licensing;

/// <summary>Whether the key chained to a real payment — "21 uses left" on a lapsed copy has to mean that.</summary>
public enum SignatureVerdict { Signed, Unchained, NotSigned, Unknown }

/// <summary>
/// Which trial banner to show, if any.
/// </summary>
public enum TrialBannerKind { None, Trial, Over }

/// <summary>Change 11 — what the streak ledger offers to say this launch.</summary>
public enum TrialNoticeKind { None, Offer, Over, Sale }
