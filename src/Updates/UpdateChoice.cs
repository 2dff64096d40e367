/*
 * The three choices that can be made about an update.
 */
namespace GalnoNia.Updates;

public enum UpdateChoice { Install, Later, Skip }
