print 'Install finished'
