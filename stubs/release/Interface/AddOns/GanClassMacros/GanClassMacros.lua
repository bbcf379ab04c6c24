-- Placeholder add-on of the release stand-in.
GanClassMacros = { loaded = true }
