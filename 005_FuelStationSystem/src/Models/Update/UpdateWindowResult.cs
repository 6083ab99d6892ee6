/*
 * Names three possible results of an update window: None, Later, Ignored.
 */
namespace FuelStationSystem.Models.Update;

public enum UpdateWindowResult { None, Later, Ignored }
