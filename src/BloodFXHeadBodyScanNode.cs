namespace TelviVia.Experience.BloodFX;
