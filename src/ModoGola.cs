/*
 * What the conversion to PES does with the kit's collar. Only Automatico redoes it; the other
 * modes keep the collar the kit brings.
 */
namespace KitConverter;

public enum ModoGola { Automatico, Original, Preservar, Desativado }
