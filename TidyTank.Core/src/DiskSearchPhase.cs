/*
 * Names the stages a disk search moves through, from idle to error.
 */
namespace TidyTank;

public enum DiskSearchPhase { Idle, Indexing, Searching, Results, Error }
