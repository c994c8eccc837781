$name = "World"
Write-Host "Hello $name"
# Check the name
if ($name -eq "World") {
    Write-Output "yes"
} else {
    Write-Output "no"
}
