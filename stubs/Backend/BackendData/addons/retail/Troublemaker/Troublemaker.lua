-- Troublemaker add-on (retail)
Troublemaker = {}
