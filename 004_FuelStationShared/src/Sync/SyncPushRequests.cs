namespace FuelStation.Shared.Sync;
