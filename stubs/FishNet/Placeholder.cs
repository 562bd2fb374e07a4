// Replacement for FishNet: placeholder until the replacement lands.
namespace FishNet { }
