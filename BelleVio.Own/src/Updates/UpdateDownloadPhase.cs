/*
 * Names the stages of an update download: downloading, verifying and ready.
 */
using System.Security.Cryptography;

namespace BelleVio.Own.Updates;

public enum UpdateDownloadPhase { Downloading, Verifying, Ready }
