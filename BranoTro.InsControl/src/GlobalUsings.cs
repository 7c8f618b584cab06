// Files here import both System and BranoTro.Common; Range means BranoTro.Common.Range, not System.Range.
global using Range = BranoTro.Common.Range;
