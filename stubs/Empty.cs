namespace SMath.Manager { }
