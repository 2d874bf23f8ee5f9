-- Troublemaker add-on (classic)
Troublemaker = {}
