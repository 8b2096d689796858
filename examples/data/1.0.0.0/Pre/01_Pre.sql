print 'Before the 1.0.0.0 schema'
