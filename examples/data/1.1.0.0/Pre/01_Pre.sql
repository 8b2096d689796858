print 'Before the 1.1.0.0 schema'
